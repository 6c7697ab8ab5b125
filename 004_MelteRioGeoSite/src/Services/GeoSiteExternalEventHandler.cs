/*
 * Runs one queued survey operation at a time inside Revit's API context and reports the outcome to
 * the modeless window. The window's thread places a request in a single slot guarded by a lock
 * through TrySetRequest. When Revit raises the external event, Execute takes the request and marks
 * itself busy. It then checks the document, the context version, the input values, the licence and
 * read-only state, and dispatches on the request type, wrapping each model edit in a named
 * transaction. Status and result text reach the window through SetReady, which posts to the
 * window's Dispatcher. A finally block frees the slot and releases the window.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.UI;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Ejecuta cambios del proyecto SOLO desde el contexto API de Revit.
/// </summary>
public sealed class GeoSiteExternalEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Guards _pendingRequest and _executing. The window's thread touches them through
    /// TrySetRequest, CancelPendingRequest and HasActiveRequest, while Execute touches them on
    /// Revit's API thread.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds at most one queued request; it is cleared as soon as Execute takes it.
    /// </summary>
    private GeoSiteRequest? _pendingRequest;
    /// <summary>
    /// True from the moment TakeRequest hands out a request until Execute's finally block runs, so
    /// a second request cannot be queued while one is still running.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Decides whether SetReady shows text as an operation-result dialog or as a plain status line;
    /// SetReady reads it at the moment of each call.
    /// </summary>
    private bool _notifyResult;
    /// <summary>
    /// Every use of the window from Execute goes through its Dispatcher, because Execute does not
    /// run on the window's thread.
    /// </summary>
    private GeoSiteWindow? _window;
    private XYZ? _capturedNorthDirection;
    private Document? _capturedNorthDocument;

    public bool HasActiveRequest
    {
        // Reports true both while a request waits in the slot and while one is running, so the
        // window can stay busy across the whole round trip.
        get { lock (_sync) return _executing || _pendingRequest is not null; }
    }

    public void AttachWindow(GeoSiteWindow window) => _window = window;

    /// <summary>
    /// Refuses rather than replaces: if one request is queued or running, a second one is rejected
    /// and the first is left untouched.
    /// </summary>
    public bool TrySetRequest(GeoSiteRequest request)
    {
        lock (_sync)
        {
            if (_pendingRequest is not null || _executing) return false;
            _pendingRequest = request;
            return true;
        }
    }

    public void CancelPendingRequest(GeoSiteRequest request)
    {
        // Clears the slot only if it still holds this exact instance. A cancel for an older
        // request cannot drop a newer one, and a request already taken by Execute is unaffected.
        lock (_sync) if (ReferenceEquals(_pendingRequest, request)) _pendingRequest = null;
    }

    /// <summary>
    /// Takes the request and sets _executing under one lock, so HasActiveRequest never sees a
    /// moment where the slot is empty but the work has not yet been marked as running.
    /// </summary>
    private GeoSiteRequest? TakeRequest()
    {
        lock (_sync)
        {
            var request = _pendingRequest;
            _pendingRequest = null;
            _executing = request is not null;
            return request;
        }
    }

    /// <summary>
    /// Runs on Revit's API thread when the external event fires; every path ends in the finally
    /// block that frees the slot and unlocks the window.
    /// </summary>
    public void Execute(UIApplication app)
    {
        var request = TakeRequest();
        // Reset before the early return, so a flag left from the previous run cannot turn "no
        // pending operation" into a result dialog.
        _notifyResult = false;
        if (request is null) { SetReady("Sin operación pendiente."); return; }
        UIDocument? uiDoc = null;
        try
        {
            uiDoc = app.ActiveUIDocument;
            var doc = uiDoc?.Document;
            // The session is synchronized with the active document even when it is null, before
            // that document is checked.
            GeoSiteSession.SynchronizeDocument(doc);
            if (doc is null || !doc.IsValidObject || doc.IsFamilyDocument)
                throw new InvalidOperationException("Abre un proyecto de Revit antes de ejecutar esta operación.");
            // The request carries the context version that was current when it was built; a
            // mismatch means the active project changed in between, so coordinates chosen for the
            // old project are refused.
            if (request.DocumentContextVersion != GeoSiteSession.DocumentContextVersion)
                throw new InvalidOperationException(
                    "Cambió el proyecto activo. Revisa el punto de control y vuelve a ejecutar la operación.");
            ValidateRequest(request);
            if (!MelteRio.GeoSite.Licensing.LicenseAccessPolicy.Allows(request.Type))
                throw new InvalidOperationException(MelteRio.GeoSite.Licensing.LicenseAccessPolicy.Message);
            // Only types listed in IsModelChange are blocked on a read-only document; selection,
            // preview, capture and catalog requests still run there.
            if (IsModelChange(request.Type) && doc.IsReadOnly)
                throw new InvalidOperationException(
                    "El proyecto está en modo de solo lectura o Revit está ocupado. Inténtalo de nuevo cuando esté disponible.");
            GeoSiteLog.Write("EXECUTE_START", request.Type.ToString());
            // Must be set before the switch, because SetReady captures the flag at call time. This
            // includes the prompts that these operations show before picking; types left out here
            // report through the status line.
            _notifyResult = request.Type is GeoSiteRequestType.SelectReferencePoint
                or GeoSiteRequestType.CreatePropertyLine or GeoSiteRequestType.CreateAndGeoreference
                or GeoSiteRequestType.SetBaseCoordinates or GeoSiteRequestType.SetTrueNorthAngle
                or GeoSiteRequestType.CaptureTrueNorthDirection
                or GeoSiteRequestType.RotateProjectNorth or GeoSiteRequestType.CaptureProjectNorthReference
                or GeoSiteRequestType.AlignSurveyToProjectBase or GeoSiteRequestType.GenerateDocumentation
                or GeoSiteRequestType.GenerateConstructionTables or GeoSiteRequestType.RegenerateConstructionTables
                or GeoSiteRequestType.CreatePolygonPlans or GeoSiteRequestType.RefreshPolygonViewFilters;
            switch (request.Type)
            {
                case GeoSiteRequestType.SelectReferencePoint:
                    SelectReferencePoint(uiDoc);
                    break;
                case GeoSiteRequestType.PreviewConstructionTable:
                    {
                        // Single throws unless exactly one id was sent, and the as-cast yields
                        // null for any element that is not a property line; both failures end in
                        // the generic error message.
                        var line = doc.GetElement(new ElementId(request.ExistingLineIds.Single())) as PropertyLine
                            ?? throw new InvalidOperationException("Selecciona un lindero válido.");
                        var preview = ConstructionTableService.Describe(line, request.TableSiteLabel);
                        // A TableViewId of 0 means no existing table view, so the default style is
                        // used instead of reading one from a view.
                        var previewStyle = request.TableViewId == 0 ? new ConstructionTableStyle()
                            : ConstructionTableService.ReadStyle((View)doc.GetElement(new ElementId(request.TableViewId)));
                        // The context is captured on the API thread and compared again on the
                        // window's thread, so the editor does not open if the project changed
                        // before the dispatcher ran the callback.
                        var previewContext = GeoSiteSession.DocumentContextVersion;
                        _window?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (previewContext == GeoSiteSession.DocumentContextVersion)
                                _window?.OpenConstructionEditor(preview, previewStyle, request.TableViewId, previewContext);
                        }));
                        break;
                    }
                case GeoSiteRequestType.ConfirmGeoreference:
                    // If Confirm throws before the commit, the transaction is disposed while still
                    // started, and Revit rolls back whatever it changed.
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Verificar georreferencia existente"))
                    {
                        StartTransaction(transaction);
                        GeoreferenceStateService.Confirm(doc, ResolveBaseReference(doc, request),
                            request.GeoControlEastingMeters, request.GeoControlNorthingMeters, request.GeoControlElevationMeters);
                        CommitTransaction(transaction);
                    }
                    SetReady("Referencia compartida verificada. Puedes crear el polígono.");
                    break;
                case GeoSiteRequestType.MoveBaseSymbol:
                    // Moving a symbol needs a verified georeference, because ToInternal converts
                    // the control coordinates through that state.
                    if (!GeoreferenceStateService.IsVerified(doc))
                        throw new InvalidOperationException("Primero asigna o verifica la georreferencia.");
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Posicionar punto base"))
                    {
                        StartTransaction(transaction);
                        // The control easting, northing and elevation become an internal point;
                        // TargetSurveyPoint chooses whether the survey point or the project base
                        // point is moved onto it.
                        var internalPoint = GeoreferenceStateService.ToInternal(doc,
                            request.GeoControlEastingMeters, request.GeoControlNorthingMeters, request.GeoControlElevationMeters);
                        GeoreferenceStateService.MoveSymbol(doc,
                            request.TargetSurveyPoint ? BasePoint.GetSurveyPoint(doc) : BasePoint.GetProjectBasePoint(doc),
                            internalPoint);
                        CommitTransaction(transaction);
                    }
                    SetReady("Punto posicionado. Se conservaron las coordenadas compartidas y la geometría.");
                    break;
                case GeoSiteRequestType.DrawTraverseReview:
                    ViewDrafting ownedPreview;
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Dibujar lindero para revisión"))
                    {
                        StartTransaction(transaction);
                        // The drafting view is created and committed first, and only then
                        // requested as the active view, so Revit switches to a view that already
                        // exists in the model.
                        ownedPreview = TraverseReviewDrawing.Draw(doc, request.ReviewSegments, request.ReviewErrors);
                        CommitTransaction(transaction);
                    }
                    uiDoc!.RequestViewChange(ownedPreview);
                    SetReady("Trazado para revisión creado en " + ownedPreview.Name + ". Consulta los errores indicados en la vista.");
                    break;
                case GeoSiteRequestType.CreatePropertyLine:
                    // An unverified project is not treated as an error: the window is asked to
                    // show its georeference prompt, and the request still ends on the success path
                    // and log entry.
                    if (!GeoreferenceStateService.IsVerified(doc))
                    {
                        _window?.Dispatcher.BeginInvoke(new Action(() => _window?.ShowGeoreferenceRequired()));
                        SetReady("Primero georreferencia el proyecto.");
                        break;
                    }
                    var propertyLineId = CreatePropertyLine(doc, request);
                    if (propertyLineId > 0) uiDoc!.RequestViewChange((View)doc.GetElement(new ElementId(propertyLineId)));
                    // The catalog is refreshed after creation so that the window lists the new
                    // boundary.
                    RefreshCatalog(app);
                    break;
                // Takes the same path as CreatePropertyLine, including the requirement that the
                // georeference already be verified.
                case GeoSiteRequestType.CreateAndGeoreference:
                    if (!GeoreferenceStateService.IsVerified(doc))
                    {
                        _window?.Dispatcher.BeginInvoke(new Action(() => _window?.ShowGeoreferenceRequired()));
                        SetReady("Primero georreferencia el proyecto.");
                        break;
                    }
                    var autoPropertyLineId = CreatePropertyLine(doc, request);
                    if (autoPropertyLineId > 0) uiDoc!.RequestViewChange((View)doc.GetElement(new ElementId(autoPropertyLineId)));
                    RefreshCatalog(app);
                    break;
                case GeoSiteRequestType.SetBaseCoordinates:
                    // Writes coordinates, confirms the georeference and moves symbols in a single
                    // transaction; see SetBaseCoordinates.
                    SetBaseCoordinates(doc, request);
                    break;
                case GeoSiteRequestType.AlignSurveyToProjectBase:
                    AlignSurvey(doc, request);
                    break;
                case GeoSiteRequestType.SetTrueNorthAngle:
                    SetTrueNorth(doc, request.TrueNorthDegrees);
                    break;
                case GeoSiteRequestType.CaptureTrueNorthDirection:
                    CaptureTrueNorthDirection(uiDoc!);
                    break;
                case GeoSiteRequestType.RotateProjectNorth:
                    // The rotation is carried out by NativeProjectNorthCommand, and the text it
                    // returns becomes the reported result.
                    RotateProjectNorth(app, request.ProjectNorthRotationDegrees,
                        request.UseCapturedNorthReference, request.ProjectNorthHorizontal);
                    break;
                case GeoSiteRequestType.CaptureProjectNorthDirection:
                    CaptureProjectNorthDirection(uiDoc!, request.ProjectNorthHorizontal);
                    break;
                case GeoSiteRequestType.CaptureProjectNorthReference:
                    // The text returned by the native project-north alignment becomes the reported
                    // result.
                    SetReady(NativeProjectNorthCommand.Align(app));
                    break;
                case GeoSiteRequestType.RefreshProjectCatalog:
                    // Documentation assets are loaded only when the request asks for them and the
                    // licence snapshot state is exactly "ACTIVE"; otherwise only the catalog is
                    // reread.
                    if (request.PrepareDocumentationAssets && LicenseConnection.Snapshot.State == "ACTIVE")
                        DocumentationAssets.EnsureLoaded(doc);
                    RefreshCatalog(app);
                    SetReady("Derroteros y tipos actualizados desde el proyecto activo.");
                    break;
                case GeoSiteRequestType.SelectExistingTraverse:
                    {
                        // An empty list is refused, and so is a list in which any id does not
                        // resolve to a property line, so nothing is selected unless every id is
                        // valid.
                        var ids = request.ExistingLineIds.Select(id => new ElementId(id)).ToList();
                        if (ids.Count == 0 || ids.Any(id => doc.GetElement(id) is not PropertyLine))
                            throw new InvalidOperationException("Actualiza y selecciona un lindero existente.");
                        // The selection is replaced first, so that ShowElements frames exactly
                        // these elements.
                        uiDoc!.Selection.SetElementIds(ids);
                        uiDoc.ShowElements(ids);
                        SetReady("Lindero existente seleccionado en Revit.");
                        break;
                    }
                case GeoSiteRequestType.ApplyPropertyLineStyle:
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Estilo de linderos"))
                    {
                        StartTransaction(transaction);
                        PropertyLineStyleService.Apply(app, request);
                        CommitTransaction(transaction);
                    }
                    RefreshCatalog(app);
                    SetReady("FENDELOR_PROPERTY_LINE aplicado a los linderos de la vista activa.");
                    break;
                case GeoSiteRequestType.GenerateDocumentation:
                    // Symbol geometry is captured before the transaction opens; PointNamesOnly
                    // passes null instead of a coordinate type id.
                    CoordinateSymbolGeometry.CaptureForViews(
                        doc, request.DocumentationViewIds, request.PointNamesOnly ? null : request.CoordinateTypeId);
                    var reports = new List<DocumentationService.ViewReport>();
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Documentar derroteros"))
                    {
                        StartTransaction(transaction);
                        // With no views listed, only the active view is documented, wrapped as one
                        // report so the summary below treats both cases the same.
                        if (request.DocumentationViewIds.Count > 0)
                            reports = DocumentationService.GenerateForViews(doc, request);
                        else
                            reports.Add(new DocumentationService.ViewReport(doc.ActiveView.Id.Value,
                                doc.ActiveView.Name, DocumentationService.Generate(doc, request)));
                        CommitTransaction(transaction);
                    }
                    RefreshCatalog(app);
                    // Each warning is prefixed with its view name and exact repeats are dropped.
                    // For example, the same warning raised twice for "Planta 1" appears once.
                    var warnings = reports.SelectMany(r => r.Result.Warnings.Select(w => $"{r.ViewName}: {w}")).Distinct().ToList();
                    // Totals are summed over all reports. For example, two views with 3 and 4
                    // created annotations report 7 created, followed by one view name per line.
                    SetReady(
                        $"Documentación: {reports.Count} vistas · {reports.Sum(r => r.Result.Traverses)} linderos · {reports.Sum(r => r.Result.Created)} anotaciones creadas · {reports.Sum(r => r.Result.Reused)} reutilizadas.\n" +
                        string.Join("\n", reports.Select(r => r.ViewName)) +
                        (warnings.Count > 0 ? "\n" + string.Join("\n", warnings) : ""));
                    break;
                case GeoSiteRequestType.RefreshPolygonViewFilters:
                    var refreshed = 0;
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Actualizar filtros de vistas"))
                    {
                        StartTransaction(transaction);
                        // Filters are reapplied to every view that ReadViews returns, and the
                        // counter records how many were refreshed for the message.
                        foreach (var view in PolygonPlanService.ReadViews(doc))
                        {
                            PolygonViewFilterService.Apply(doc, (View)doc.GetElement(new ElementId(view.Id)));
                            refreshed++;
                        }
                        CommitTransaction(transaction);
                    }
                    RefreshCatalog(app);
                    SetReady($"Filtros actualizados: {refreshed} vistas FENDELOR. Se conservó la selección de polígonos de cada vista.");
                    break;
                case GeoSiteRequestType.CreatePolygonPlans:
                    PolygonPlanService.Report polygonReport;
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Plantas de poligonales"))
                    {
                        StartTransaction(transaction);
                        polygonReport = PolygonPlanService.Create(doc, request);
                        CommitTransaction(transaction);
                    }
                    // After commit, Revit switches to the first of the created plan views.
                    uiDoc!.RequestViewChange((View)doc.GetElement(new ElementId(polygonReport.ViewIds[0])));
                    RefreshCatalog(app);
                    SetReady(
                        $"Creadas: {polygonReport.ViewIds.Count} plantas FENDELOR · {polygonReport.Polygons} polígonos.\n" +
                        string.Join("\n", polygonReport.ViewIds.Select(id => doc.GetElement(new ElementId(id)).Name)));
                    break;
                // Both request types share the same generation call; the request type only changes
                // which counts the message reports.
                case GeoSiteRequestType.GenerateConstructionTables:
                case GeoSiteRequestType.RegenerateConstructionTables:
                    ConstructionTableService.Report table;
                    using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Cuadros de construcción"))
                    {
                        StartTransaction(transaction);
                        table = ConstructionTableService.Generate(doc, request);
                        CommitTransaction(transaction);
                    }
                    uiDoc!.RequestViewChange((View)doc.GetElement(new ElementId(table.ViewId)));
                    RefreshCatalog(app);
                    // Regeneration reports views, rows and views without a previous table, while
                    // creation reports new and already existing views; the names of all affected
                    // views follow, one per line.
                    SetReady((request.Type == GeoSiteRequestType.RegenerateConstructionTables
                            ? $"Regeneradas: {table.Regenerated} vistas · {table.Rows} filas · sin cuadro previo: {table.Missing}. Se mantienen las mismas vistas."
                            : $"Creadas: {table.Created} vistas independientes · ya existentes: {table.Existing}. Usa REGENERAR para actualizarlas.")
                        + "\n" + string.Join("\n", table.ViewIds.Select(id => doc.GetElement(new ElementId(id)).Name)));
                    break;
                default:
                    throw new InvalidOperationException("La operación solicitada no es válida.");
            }
            // Reached only when the switch completes without throwing, including the cases where
            // an unverified project was merely prompted.
            GeoSiteLog.Write("EXECUTE_SUCCESS", request.Type.ToString());
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit raises this when the user presses ESC during a PickPoint. The flag is cleared
            // so the message goes to the status line instead of a result dialog.
            _notifyResult = false;
            SetReady("Selección cancelada. No se realizó ningún cambio.");
            GeoSiteLog.Write("EXECUTE_CANCELLED", request.Type.ToString());
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed validation, a refused transaction or a
            // rolled-back commit, ends up here, and its message is shown on the status line.
            _notifyResult = false;
            SetReady("La operación no pudo completarse: " + ex.Message);
            GeoSiteLog.Write("EXECUTE_ERROR", request.Type.ToString(), ex);
        }
        finally
        {
            // Cleared under the lock so the next TrySetRequest can succeed; this runs whether the
            // request succeeded, was cancelled or failed.
            lock (_sync) _executing = false;
            // Copied into a local so the queued callbacks use the window that was attached at this
            // moment.
            var window = _window;
            // While a native project-north command is still pending, the window stays busy and is
            // not restored here.
            if (!NativeProjectNorthCommand.IsPending)
                window?.Dispatcher.BeginInvoke(new Action(() => window.SetBusy(false)));
            // The "or" patterns bind before "&&", so this reads as: the type is one of these four,
            // and no native command is pending.
            if (request.Type is GeoSiteRequestType.SelectReferencePoint
                or GeoSiteRequestType.PreviewConstructionTable
                or GeoSiteRequestType.GenerateConstructionTables
                or GeoSiteRequestType.RegenerateConstructionTables
                && !NativeProjectNorthCommand.IsPending)
                window?.Dispatcher.BeginInvoke(new Action(() => window.RestoreAfterRevit()));
        }
    }

    /// <summary>
    /// Lists the request types that edit the model; Execute rejects them up front when the document
    /// is read-only, before any transaction is attempted.
    /// </summary>
    private static bool IsModelChange(GeoSiteRequestType type) => type is GeoSiteRequestType.ConfirmGeoreference
        or GeoSiteRequestType.MoveBaseSymbol
        or GeoSiteRequestType.CreatePropertyLine or GeoSiteRequestType.CreateAndGeoreference
        or GeoSiteRequestType.SetBaseCoordinates or GeoSiteRequestType.AlignSurveyToProjectBase
        or GeoSiteRequestType.SetTrueNorthAngle or GeoSiteRequestType.RotateProjectNorth
        or GeoSiteRequestType.CaptureProjectNorthReference
        or GeoSiteRequestType.ApplyPropertyLineStyle or GeoSiteRequestType.GenerateDocumentation
        or GeoSiteRequestType.GenerateConstructionTables or GeoSiteRequestType.RegenerateConstructionTables
        or GeoSiteRequestType.CreatePolygonPlans or GeoSiteRequestType.RefreshPolygonViewFilters
        or GeoSiteRequestType.DrawTraverseReview;

    /// <summary>
    /// Reads the catalog on the API thread, then applies it on the window's thread only if the
    /// project context has not changed in the meantime.
    /// </summary>
    private void RefreshCatalog(UIApplication app)
    {
        var catalog = ProjectCatalogService.Read(app);
        var context = GeoSiteSession.DocumentContextVersion;
        var current = _window;
        current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (GeoSiteSession.DocumentContextVersion == context) current.UpdateProjectCatalog(catalog);
        }));
    }

    /// <summary>
    /// Rejects NaN and infinite values before any transaction starts. For example, an easting of
    /// NaN fails here instead of being written into the project's shared coordinates.
    /// </summary>
    private static void ValidateRequest(GeoSiteRequest request)
    {
        if (request.Type is GeoSiteRequestType.CreatePropertyLine or GeoSiteRequestType.CreateAndGeoreference
            or GeoSiteRequestType.SetBaseCoordinates or GeoSiteRequestType.AlignSurveyToProjectBase)
        {
            if (!double.IsFinite(request.GeoControlEastingMeters) ||
                !double.IsFinite(request.GeoControlNorthingMeters) ||
                !double.IsFinite(request.GeoControlElevationMeters))
                throw new InvalidOperationException("Las coordenadas de control deben ser números finitos.");
        }
        else if (request.Type is GeoSiteRequestType.ConfirmGeoreference or GeoSiteRequestType.MoveBaseSymbol)
        {
            if (!double.IsFinite(request.GeoControlEastingMeters) ||
                !double.IsFinite(request.GeoControlNorthingMeters) ||
                !double.IsFinite(request.GeoControlElevationMeters))
                throw new InvalidOperationException("Las coordenadas de control deben ser números finitos.");
        }
        // A picked internal point is checked for every request type whenever one is present.
        if (request.GeoControlInternalPoint is { } p &&
            (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
            throw new InvalidOperationException("El punto físico de control no es válido.");
        // The bound is inclusive: 360 and -360 pass, while 360.5 is rejected.
        if (request.Type == GeoSiteRequestType.SetTrueNorthAngle &&
            (!double.IsFinite(request.TrueNorthDegrees) || Math.Abs(request.TrueNorthDegrees) > 360))
            throw new InvalidOperationException("El ángulo de Norte Real debe ser un número entre -360° y 360°.");
        if (request.Type == GeoSiteRequestType.RotateProjectNorth &&
            !double.IsFinite(request.ProjectNorthRotationDegrees))
            throw new InvalidOperationException("El giro de Norte de Proyecto debe ser un número entre -360° y 360°.");
    }

    /// <summary>
    /// Start returns a status instead of throwing; anything other than Started is turned into an
    /// exception, so no edits are made outside an open transaction.
    /// </summary>
    private static void StartTransaction(Transaction transaction)
    {
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit no permitió iniciar la modificación del proyecto.");
    }

    /// <summary>
    /// A commit that Revit's failure handling rolls back returns a status other than Committed;
    /// throwing here makes the operation report an error instead of success.
    /// </summary>
    private static void CommitTransaction(Transaction transaction)
    {
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException(
                "Revit no confirmó la modificación. Revisa los avisos del proyecto antes de continuar.");
    }

    /// <summary>
    /// Same rule as StartTransaction, applied to a transaction group.
    /// </summary>
    private static void StartGroup(TransactionGroup group)
    {
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit no permitió iniciar la operación sobre el proyecto.");
    }

    /// <summary>
    /// Assimilate merges the group's committed transactions into one undo entry; any status other
    /// than Committed is reported as a failure.
    /// </summary>
    private static void CommitGroup(TransactionGroup group)
    {
        if (group.Assimilate() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit no confirmó el grupo de modificaciones.");
    }

    /// <summary>
    /// The prompt is posted before PickPoint blocks the API thread, so the window shows its
    /// instructions while the user picks.
    /// </summary>
    private void SelectReferencePoint(UIDocument uiDoc)
    {
        SetReady("Selecciona en Revit el punto físico que representa la coordenada de control. ESC para cancelar.");
        // Pressing ESC raises OperationCanceledException here, and Execute turns that into a
        // "selection cancelled" message.
        var selected = uiDoc.Selection.PickPoint("FENDELOR GeoSite: selecciona el punto físico de control");
        _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetSelectedInternalPoint(selected);
            _window.SetStatus(
                "Punto físico de control capturado. Las coordenadas pueden provenir del derrotero o ser manuales.");
        }));
    }

    /// <summary>
    /// Uses the picked internal point when there is one, and otherwise the project base point's
    /// position.
    /// </summary>
    private static XYZ ResolveControlInternalPoint(Document doc, GeoSiteRequest request)
        => request.GeoControlInternalPoint ?? BasePoint.GetProjectBasePoint(doc).Position;

    /// <summary>
    /// Orders and validates the traverse, converts it through the verified georeference, creates
    /// the boundary in one transaction, then tracks it, logs it and reports it.
    /// </summary>
    private long CreatePropertyLine(Document doc, GeoSiteRequest request)
    {
        // Points are ordered before validation, so validation and every later step see the same
        // sequence.
        var orderedPoints = SurveyMath.OrderPoints(request.Points);
        SurveyMath.Validate(orderedPoints);
        // Checked again here, so this method refuses on its own even if a caller skipped the
        // check.
        if (!GeoreferenceStateService.IsVerified(doc))
            throw new InvalidOperationException("Primero georreferencia el proyecto.");
        var firstPoint = orderedPoints[0];
        // The first ordered point anchors the boundary; the control elevation is used as the Z
        // value for every point.
        var internalFirstPoint = GeoreferenceStateService.ToInternal(doc,
            firstPoint.EastingMeters, firstPoint.NorthingMeters, request.GeoControlElevationMeters);
        // Every point is converted before the transaction starts, so any exception from the
        // conversion leaves the model untouched.
        foreach (var point in orderedPoints)
            GeoreferenceStateService.ToInternal(doc, point.EastingMeters, point.NorthingMeters, request.GeoControlElevationMeters);
        PropertyLine propertyLine;
        using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Crear Property Line"))
        {
            StartTransaction(transaction);
            // The boundary is placed by pairing the first point's shared easting and northing with
            // its internal position.
            propertyLine = PropertyLineService.CreateFromAbsoluteSharedCoordinates(
                doc, orderedPoints, firstPoint.EastingMeters, firstPoint.NorthingMeters, internalFirstPoint);
            // The source points are stored with the element, and the default style and any review
            // marks are applied inside the same transaction, so they are undone together with it.
            ProjectCatalogService.SaveSource(propertyLine, orderedPoints);
            PropertyLineStyleService.ApplyDefault(propertyLine, doc.ActiveView);
            if (request.ReviewErrors.Count > 0) TraverseReviewDrawing.Mark(propertyLine, request.ReviewErrors);
            CommitTransaction(transaction);
        }
        // Tracked only after a successful commit, so the session never holds a boundary that was
        // rolled back.
        GeoSiteSession.TrackPropertyLine(propertyLine, orderedPoints, firstPoint.EastingMeters,
            firstPoint.NorthingMeters, internalFirstPoint);
        // Area and perimeter are computed from the survey coordinates, while the Revit area is
        // read from the created element and converted from internal units to square metres; both
        // areas are logged for comparison.
        var areaM2 = SurveyMath.AreaSquareMeters(orderedPoints);
        var perimeterM = SurveyMath.PerimeterMeters(orderedPoints);
        var revitAreaM2 = UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(propertyLine), UnitTypeId.SquareMeters);
        GeoSiteLog.Write("PROPERTY_LINE_CREATED", System.Text.Json.JsonSerializer.Serialize(new
        {
            Document = doc.Title,
            PropertyLineId = propertyLine.Id.Value,
            PlanViewId = (long?)null,
            firstPoint.EastingMeters,
            firstPoint.NorthingMeters,
            AreaXY = areaM2,
            AreaRevit = revitAreaM2,
            Perimeter = perimeterM
        }));
        // When review errors exist, the message marks the boundary as created for review and lists
        // each error on its own line.
        if (request.ReviewErrors.Count > 0)
        {
            SetReady(
                $"Lindero {propertyLine.Id.Value} creado PARA REVISIÓN. Contrasta los datos con la fuente.\n" +
                string.Join("\n", request.ReviewErrors));
            return 0;
        }
        SetReady(
            $"Polígono creado · área {revitAreaM2:N3} m² · perímetro {perimeterM:N3} m · lindero {propertyLine.Id.Value}. Crea sus vistas desde VISTAS.");
        return 0;
    }

    private long CreateAndGeoreference(Document doc, GeoSiteRequest request)
    {
        var orderedPoints = SurveyMath.OrderPoints(request.Points);
        SurveyMath.Validate(orderedPoints);
        var referencePoint = ResolveControlInternalPoint(doc, request);
        var originalAngle = SharedCoordinatesService.GetCurrentAngleRadians(doc);
        using var group = new TransactionGroup(doc, "FENDELOR GeoSite V1.1.0 - Georreferenciar");
        try
        {
            StartGroup(group);
            using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Coordenada de control"))
            {
                StartTransaction(transaction);
                SharedCoordinatesService.SetSharedCoordinatesAtPoint(
                    doc, referencePoint, request.GeoControlEastingMeters, request.GeoControlNorthingMeters,
                    request.GeoControlElevationMeters, originalAngle);
                doc.Regenerate();
                if (request.AlignSurveyToProjectBase) SharedCoordinatesService.AlignSurveyPointToProjectBase(doc, true);
                CommitTransaction(transaction);
            }

            PropertyLine propertyLine;
            using (var transaction = new Transaction(doc, "FENDELOR GeoSite - Crear Property Line"))
            {
                StartTransaction(transaction);
                propertyLine = PropertyLineService.CreateFromAbsoluteSharedCoordinates(
                    doc, orderedPoints, request.GeoControlEastingMeters, request.GeoControlNorthingMeters, referencePoint);
                ProjectCatalogService.SaveSource(propertyLine, orderedPoints);
                PropertyLineStyleService.ApplyDefault(propertyLine, doc.ActiveView);
                doc.Regenerate();
                CommitTransaction(transaction);
            }

            var validation = PropertyLineValidationService.Validate(
                doc, propertyLine, orderedPoints, request.GeoControlElevationMeters);
            var validationError = validation.MaxHorizontalErrorMeters;
            var projectPosition = doc.ActiveProjectLocation.GetProjectPosition(referencePoint);
            var readEast = UnitUtils.ConvertFromInternalUnits(projectPosition.EastWest, UnitTypeId.Meters);
            var readNorth = UnitUtils.ConvertFromInternalUnits(projectPosition.NorthSouth, UnitTypeId.Meters);
            var readElevation = UnitUtils.ConvertFromInternalUnits(projectPosition.Elevation, UnitTypeId.Meters);
            var controlError = Math.Sqrt(Math.Pow(readEast - request.GeoControlEastingMeters, 2) +
                                         Math.Pow(readNorth - request.GeoControlNorthingMeters, 2));
            if (!double.IsFinite(controlError) || controlError > 0.005 || !double.IsFinite(readElevation) ||
                Math.Abs(readElevation - request.GeoControlElevationMeters) > 0.005)
                throw new InvalidOperationException(
                    "La coordenada compartida del punto de control no coincide con la solicitada.");
            var projectState = ProjectStateService.Read(doc);
            if (request.AlignSurveyToProjectBase)
            {
                var projectBase = BasePoint.GetProjectBasePoint(doc);
                var surveyBase = BasePoint.GetSurveyPoint(doc);
                if (UnitUtils.ConvertFromInternalUnits(projectBase.Position.DistanceTo(surveyBase.Position),
                        UnitTypeId.Meters) > 0.005 || surveyBase.Pinned || !surveyBase.Clipped)
                    throw new InvalidOperationException(
                        "El Survey Point no quedó alineado al Project Base Point y Libre · Clipped.");
            }
            CommitGroup(group);
            GeoSiteLog.Write("NATIVE_BOUNDARY_VALIDATED", System.Text.Json.JsonSerializer.Serialize(new
            {
                Document = doc.Title,
                DocumentPath = doc.PathName,
                PropertyLineId = propertyLine.Id.Value,
                Control = new
                {
                    EastingMeters = readEast,
                    NorthingMeters = readNorth,
                    ElevationMeters = readElevation,
                    HorizontalErrorMeters = controlError
                },
                Boundary = validation,
                ProjectState = projectState
            }));
            GeoSiteSession.TrackPropertyLine(propertyLine, orderedPoints, request.GeoControlEastingMeters,
                request.GeoControlNorthingMeters, referencePoint);
            SetReady(
                $"Polígono georreferenciado · error X/Y {validationError:F6} m · área {validation.AreaRevitSquareMeters:N3} m² " +
                $"· lindero {propertyLine.Id.Value}. Crea sus vistas desde VISTAS.");
            return 0;
        }
        catch
        {
            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Uses the picked internal point when there is one; otherwise it uses the position of the
    /// survey point or of the project base point, as chosen by TargetSurveyPoint.
    /// </summary>
    private static XYZ ResolveBaseReference(Document doc, GeoSiteRequest r)
        => r.GeoControlInternalPoint ??
           (r.TargetSurveyPoint ? BasePoint.GetSurveyPoint(doc).Position : BasePoint.GetProjectBasePoint(doc).Position);

    /// <summary>
    /// Assigns the control coordinates at the reference point, records the georeference as
    /// verified, and moves the base symbols onto that point, all within one transaction.
    /// </summary>
    private void SetBaseCoordinates(Document doc, GeoSiteRequest request)
    {
        using var transaction = new Transaction(doc, "FENDELOR GeoSite - Coordenadas Project Base Point");
        StartTransaction(transaction);
        var referencePoint = ResolveBaseReference(doc, request);
        // The current angle is passed back in, so the shared coordinates are translated and true
        // north is left as it was.
        SharedCoordinatesService.SetSharedCoordinatesAtPoint(
            doc, referencePoint,
            request.GeoControlEastingMeters, request.GeoControlNorthingMeters,
            request.GeoControlElevationMeters, SharedCoordinatesService.GetCurrentAngleRadians(doc));
        // Regenerating before Confirm ensures the newly written shared coordinates are what gets
        // read and recorded.
        doc.Regenerate();
        GeoreferenceStateService.Confirm(doc, referencePoint,
            request.GeoControlEastingMeters, request.GeoControlNorthingMeters, request.GeoControlElevationMeters);
        // The chosen symbol is moved onto the reference point; with AlignSurveyToProjectBase the
        // other symbol is moved there too, so both coincide.
        var targetPoint = request.TargetSurveyPoint ? BasePoint.GetSurveyPoint(doc) : BasePoint.GetProjectBasePoint(doc);
        GeoreferenceStateService.MoveSymbol(doc, targetPoint, referencePoint);
        if (request.AlignSurveyToProjectBase)
        {
            var other = request.TargetSurveyPoint ? BasePoint.GetProjectBasePoint(doc) : BasePoint.GetSurveyPoint(doc);
            GeoreferenceStateService.MoveSymbol(doc, other, referencePoint);
        }
        CommitTransaction(transaction);
        SetReady(
            $"{(request.TargetSurveyPoint ? "Survey Point" : "Project Base Point")}: E {request.GeoControlEastingMeters:N3} / " +
            $"N {request.GeoControlNorthingMeters:N3} / " +
            $"Z {request.GeoControlElevationMeters:N3} m.");
    }

    /// <summary>
    /// Moves one symbol onto the other's current position. With TargetSurveyPoint the survey point
    /// goes to the project base point; otherwise the project base point goes to the survey point.
    /// </summary>
    private void AlignSurvey(Document doc, GeoSiteRequest request)
    {
        using var transaction = new Transaction(doc, "FENDELOR GeoSite - Alinear Survey Point");
        StartTransaction(transaction);
        var projectPoint = BasePoint.GetProjectBasePoint(doc);
        var surveyPoint = BasePoint.GetSurveyPoint(doc);
        GeoreferenceStateService.MoveSymbol(doc,
            request.TargetSurveyPoint ? surveyPoint : projectPoint,
            request.TargetSurveyPoint ? projectPoint.Position : surveyPoint.Position);
        CommitTransaction(transaction);
        SetReady("Puntos coincidentes. Se conservaron las coordenadas compartidas y el estado de fijación de cada punto.");
    }

    /// <summary>
    /// Converts the current angle to degrees and applies only the difference. For example, a
    /// current angle of 10° and a request for 25° gives a rotation of 15°.
    /// </summary>
    private void SetTrueNorth(Document doc, double degrees)
    {
        var current = SharedCoordinatesService.GetCurrentAngleRadians(doc) * 180 / Math.PI;
        var rotation = degrees - current;
        SetReady(ProjectNorthService.ApplyTrueNorthRotation(doc, rotation));
    }

    /// <summary>
    /// Two picked points define the direction; picks closer than 1e-6 internal units apart are
    /// refused because they give no direction.
    /// </summary>
    private void CaptureTrueNorthDirection(UIDocument uiDoc)
    {
        SetReady("Marca dos puntos: origen y dirección del Norte Real.");
        var origin = uiDoc.Selection.PickPoint("FENDELOR GeoSite: origen de Norte Real");
        var end = uiDoc.Selection.PickPoint("FENDELOR GeoSite: dirección de Norte Real");
        double dx = end.X - origin.X, dy = end.Y - origin.Y;
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
            throw new InvalidOperationException("Los dos puntos son coincidentes.");
        // Atan2(dx, dy) measures the angle from +Y toward +X. For example, dx = 1 and dy = 1 gives
        // 45°, dx = 1 and dy = 0 gives 90°, and dx = -1 and dy = 0 gives -90°.
        var degrees = Math.Atan2(dx, dy) * 180 / Math.PI;
        _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetCapturedTrueNorthDegrees(degrees);
            _window.SetStatus($"Dirección de Norte Real capturada: {degrees:F4}°.");
        }));
    }

    /// <summary>
    /// Picks an axis in the model, stores its vector and document, and turns the axis into a
    /// true-north rotation that is sent to the window.
    /// </summary>
    private void CaptureProjectNorthDirection(UIDocument uiDoc, bool horizontal)
    {
        SetReady("Marca dos puntos sobre la referencia del norte real.");
        var origin = uiDoc.Selection.PickPoint("FENDELOR GeoSite: origen del eje de Project North");
        var end = uiDoc.Selection.PickPoint("FENDELOR GeoSite: dirección del eje");
        double dx = end.X - origin.X, dy = end.Y - origin.Y;
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
            throw new InvalidOperationException("Los dos puntos son coincidentes.");
        _capturedNorthDirection = end - origin;
        _capturedNorthDocument = uiDoc.Document;
        // The horizontal flag is passed through to the service, which decides how the picked axis
        // maps to a rotation.
        var degrees = ProjectNorthService.TrueNorthRotationForAxis(uiDoc.Document, end - origin, horizontal);
        SetCapturedProjectRotation(degrees);
    }

    /// <summary>
    /// Runs on the window's thread: it stores the degrees in the window, logs them and updates the
    /// status.
    /// </summary>
    private void SetCapturedProjectRotation(double degrees)
        => _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetCapturedProjectNorthRotationDegrees(degrees);
            // The "R" format logs the degrees at round-trip precision, while the status line shows
            // only four decimals.
            GeoSiteLog.Write("PROJECT_NORTH_REFERENCE_CAPTURED", $"Degrees={degrees:R}");
            // The status text is chosen between Spanish and English according to the current
            // interface language.
            _window.SetStatus(UiLanguage.Current.Choose(
                $"Referencia capturada: {degrees:F4}°. Pulsa ALINEAR VISTA.",
            $"Reference captured: {degrees:F4}°. Click ALIGN VIEW."));
        }));


    /// <summary>
    /// The rotation is done by NativeProjectNorthCommand.Rotate, and its returned text is reported.
    /// </summary>
    private void RotateProjectNorth(UIApplication app, double requestedDegrees,
        bool useReference, bool horizontal)
    {
        SetReady(NativeProjectNorthCommand.Rotate(app, requestedDegrees));
    }

    /// <summary>
    /// Captures the window and the flag when called, then posts the text asynchronously: it appears
    /// as a result dialog when the flag was set, and as a status line otherwise.
    /// </summary>
    private void SetReady(string text)
    {
        var window = _window;
        var notify = _notifyResult;
        window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (notify) window.ShowOperationResult(text);
            else window.SetStatus(text);
        }));
    }
    /// <summary>
    /// Revit uses this name to identify the external event handler.
    /// </summary>
    public string GetName()
        => "FENDELOR GeoSite V1.1.0 Modeless External Event";
}
