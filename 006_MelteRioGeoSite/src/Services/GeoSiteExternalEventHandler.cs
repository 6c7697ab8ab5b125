/*
 * Runs the add-in's requests against the active Revit document on Revit's API thread, on behalf of
 * a modeless WPF window. A caller stores one request with TrySetRequest. When Revit calls Execute,
 * TakeRequest empties that slot and marks the handler as executing. Execute then checks the
 * document, the document context version, the request values, the license and read-only state, and
 * dispatches on the request type to transactions, point picking or delegated services. Every
 * message goes back through the window's Dispatcher via SetReady, where _notifyResult decides
 * between a result display and the status line. The finally block clears the executing flag and
 * releases the window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Models;
using System.Text.Json;
using MelteRio.GeoSite.UI;

namespace MelteRio.GeoSite.Services;

public sealed class GeoSiteExternalEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Lock shared by the members that read or write _pendingRequest and _executing, which are
    /// touched from the window side (HasActiveRequest, TrySetRequest, CancelPendingRequest) and
    /// from Execute.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Single-slot queue: at most one request waits, and it is cleared by TakeRequest or
    /// CancelPendingRequest.
    /// </summary>
    private GeoSiteRequest? _pendingRequest;
    /// <summary>
    /// Set by TakeRequest and cleared in Execute's finally block, so TrySetRequest keeps refusing
    /// new work while a request is running, not just while one is waiting.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Reset at the start of each Execute, set after the preliminary checks, and forced back to
    /// false in both catch blocks; SetReady reads it when called, so messages issued before the
    /// switch or from an exception go to the status line.
    /// </summary>
    private bool _notifyResult;
    /// <summary>
    /// Target of all feedback and may be null; most callbacks copy it to a local before posting so
    /// the lambda uses the window that was attached when the message was posted.
    /// </summary>
    private GeoSiteWindow? _window;
    /// <summary>
    /// Horizontal axis vector and its document, both written together by
    /// CaptureProjectNorthDirection.
    /// </summary>
    private XYZ? _capturedNorthDirection;
    private Document? _capturedNorthDocument;

    /// <summary>
    /// True both while a request is waiting and while one is running, because TakeRequest sets
    /// _executing in the same lock that empties the slot.
    /// </summary>
    public bool HasActiveRequest
    {
        get { lock (_sync) return _executing || _pendingRequest is not null; }
    }

    /// <summary>
    /// Plain reference assignment outside the lock; later posts use whichever window is attached at
    /// that moment.
    /// </summary>
    public void AttachWindow(GeoSiteWindow window) => _window = window;

    /// <summary>
    /// Refuses rather than replaces: if one request is queued or running, a second call returns
    /// false and leaves the first untouched.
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

    /// <summary>
    /// Removes only the exact instance passed in, by reference. If Execute already took it, or
    /// another request now occupies the slot, nothing changes.
    /// </summary>
    public void CancelPendingRequest(GeoSiteRequest request)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_pendingRequest, request))
                _pendingRequest = null;
        }
    }

    /// <summary>
    /// Takes and clears the slot and sets _executing in one locked step, so there is no moment when
    /// neither flag reports activity. An empty slot leaves _executing false.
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
    /// Entry point that Revit calls on its API thread. Checks run in a fixed order: active project,
    /// unchanged context version, request values, license, then writability for model changes. Any
    /// failure throws into the catch blocks, which report the message on the status line.
    /// </summary>
    public void Execute(UIApplication app)
    {
        var request = TakeRequest();
        // Cleared before the empty-slot return so that "no pending operation" is shown as status
        // and not as a result.
        _notifyResult = false;

        if (request is null)
        {
            // Reached when the slot was empty, for example because CancelPendingRequest removed
            // the request; this return happens before the try block.
            SetReady("Sin operación pendiente.");
            return;
        }

        UIDocument? uiDoc = null;
        try
        {
            uiDoc = app.ActiveUIDocument;
            var doc = uiDoc?.Document;
            GeoSiteSession.SynchronizeDocument(doc);
            if (doc is null || !doc.IsValidObject || doc.IsFamilyDocument)
                throw new InvalidOperationException("Abre un proyecto de Revit antes de ejecutar esta operación.");
            // The request records the context version that was current when it was built. A
            // mismatch means it was prepared for another document state, so it is rejected instead
            // of being applied to the wrong project.
            if (request.DocumentContextVersion != GeoSiteSession.DocumentContextVersion)
                throw new InvalidOperationException("Cambió el proyecto activo. Revisa el punto de control y vuelve a ejecutar la operación.");
            ValidateRequest(request);
            if (!LicenseAccessPolicy.Allows(request.Type)) throw new InvalidOperationException(LicenseAccessPolicy.Message);
            // Writability is required only for types listed in IsModelChange; picking, catalog
            // refresh and selection still run on a read-only document.
            if (IsModelChange(request.Type) && doc.IsReadOnly)
                throw new InvalidOperationException("El proyecto está en modo de solo lectura o Revit está ocupado. Inténtalo de nuevo cuando esté disponible.");

            GeoSiteLog.Write("EXECUTE_START", request.Type.ToString());

            // Types whose closing SetReady goes through ShowOperationResult. Capture, rotation,
            // catalog and selection types keep using the status line. RotateProjectNorth is a
            // model change but is not in this set.
            _notifyResult = request.Type is
                GeoSiteRequestType.CreatePropertyLine or
                GeoSiteRequestType.CreateAndGeoreference or
                GeoSiteRequestType.SetBaseCoordinates or
                GeoSiteRequestType.AlignSurveyToProjectBase or
                GeoSiteRequestType.SetTrueNorthAngle or
                GeoSiteRequestType.ApplyPropertyLineStyle or
                GeoSiteRequestType.GenerateDocumentation or
                GeoSiteRequestType.RefreshPolygonViewFilters or
                GeoSiteRequestType.CreatePolygonPlans or
                GeoSiteRequestType.GenerateConstructionTables or
                GeoSiteRequestType.RegenerateConstructionTables;

            switch (request.Type)
            {
                case GeoSiteRequestType.SelectReferencePoint:
                    SelectReferencePoint(uiDoc);
                    break;

                // A positive id switches the view to it. RefreshCatalog runs afterwards so the
                // window lists the new boundary.
                case GeoSiteRequestType.CreatePropertyLine:
                    var propertyLineViewId = CreatePropertyLine(doc, request);
                    if (propertyLineViewId > 0)
                        uiDoc.RequestViewChange((View)doc.GetElement(new ElementId(propertyLineViewId)));
                    RefreshCatalog(app);
                    break;

                // Same flow as CreatePropertyLine, but georeferencing and creation happen inside
                // one transaction group.
                case GeoSiteRequestType.CreateAndGeoreference:
                    var viewId = CreateAndGeoreference(doc, request);
                    if (viewId > 0)
                        uiDoc.RequestViewChange((View)doc.GetElement(new ElementId(viewId)));
                    RefreshCatalog(app);
                    break;

                case GeoSiteRequestType.SetBaseCoordinates:
                    SetBaseCoordinates(doc, request);
                    break;

                case GeoSiteRequestType.AlignSurveyToProjectBase:
                    AlignSurvey(doc);
                    break;

                case GeoSiteRequestType.SetTrueNorthAngle:
                    SetTrueNorth(doc, request.TrueNorthDegrees);
                    break;

                case GeoSiteRequestType.CaptureTrueNorthDirection:
                    CaptureTrueNorthDirection(uiDoc);
                    break;

                // The status text returned by NativeProjectNorthCommand.Rotate becomes the
                // message, through RotateProjectNorth.
                case GeoSiteRequestType.RotateProjectNorth:
                    RotateProjectNorth(app, request.ProjectNorthRotationDegrees,
                        request.UseCapturedNorthReference, request.ProjectNorthHorizontal);
                    break;

                case GeoSiteRequestType.CaptureProjectNorthDirection:
                    CaptureProjectNorthDirection(uiDoc, request.ProjectNorthHorizontal);
                    break;
                // Listed in IsModelChange, so it is blocked on read-only documents even though it
                // runs no transaction of its own here.
                case GeoSiteRequestType.CaptureProjectNorthReference:
                    SetReady(NativeProjectNorthCommand.Align(app));
                    break;

                case GeoSiteRequestType.RefreshProjectCatalog:
                    // Assets load only when the request asks for them and the license snapshot
                    // state equals "ACTIVE" exactly. Any other state skips loading but still
                    // refreshes the catalog.
                    if (request.PrepareDocumentationAssets && LicenseConnection.Snapshot.State == "ACTIVE")
                        DocumentationAssets.EnsureLoaded(doc);
                    RefreshCatalog(app);
                    SetReady("Derroteros y tipos actualizados desde el proyecto activo.");
                    break;
                case GeoSiteRequestType.SelectExistingTraverse:
                    var selectedIds = request.ExistingLineIds.Select(id => new ElementId(id)).ToList();
                    // Rejects an empty id list and any id that no longer resolves to a
                    // PropertyLine; a deleted element returns null, which also fails the type
                    // test.
                    if (selectedIds.Count == 0 || selectedIds.Any(id => doc.GetElement(id) is not PropertyLine))
                        throw new InvalidOperationException("Actualiza y selecciona un lindero existente.");
                    uiDoc.Selection.SetElementIds(selectedIds);
                    uiDoc.ShowElements(selectedIds);
                    SetReady("Lindero existente seleccionado en Revit.");
                    break;
                case GeoSiteRequestType.ApplyPropertyLineStyle:
                    // One transaction wraps the style change. The service receives the
                    // UIApplication, and the message refers to the active view's boundaries.
                    using (var styleTx = new Transaction(doc, "3DS GeoSite - Estilo de linderos"))
                    { StartTransaction(styleTx); PropertyLineStyleService.Apply(app, request); CommitTransaction(styleTx); }
                    RefreshCatalog(app); SetReady("3DS_PROPERTY_LINE aplicado a los linderos de la vista activa.");
                    break;
                case GeoSiteRequestType.GenerateDocumentation:
                    // Runs before the documentation transaction opens. Passing null for the
                    // coordinate type when PointNamesOnly is set means no coordinate type is
                    // captured.
                    CoordinateSymbolGeometry.CaptureForViews(doc, request.DocumentationViewIds,
                        request.PointNamesOnly ? null : request.CoordinateTypeId);
                    var documentationReports = new List<DocumentationService.ViewReport>();
                    using (var documentationTx = new Transaction(doc, "3DS GeoSite - Documentar derroteros"))
                    {
                        StartTransaction(documentationTx);
                        // With no view ids, only the active view is documented, wrapped in a
                        // single report so the summary below handles both paths the same way.
                        if (request.DocumentationViewIds.Count > 0)
                            documentationReports = DocumentationService.GenerateForViews(doc, request);
                        else
                            documentationReports.Add(new DocumentationService.ViewReport(
                                doc.ActiveView.Id.Value, doc.ActiveView.Name,
                                DocumentationService.Generate(doc, request)));
                        CommitTransaction(documentationTx);
                    }
                    RefreshCatalog(app);
                    // Each warning is prefixed with its view name and exact duplicates are
                    // removed. For example, the same warning raised twice for view "A" appears
                    // once.
                    var cleanedRelations = documentationReports
                        .SelectMany(r => r.Result.Warnings.Select(w => r.ViewName + ": " + w))
                        .Distinct().ToList();
                    // Totals are sums over the reports. For example, two views with 3 and 1
                    // traverses give "2 vistas · 4 linderos", followed by one view name per line
                    // and then the warnings.
                    SetReady($"Documentación: {documentationReports.Count} vistas · " +
                        $"{documentationReports.Sum(r => r.Result.Traverses)} linderos · " +
                        $"{documentationReports.Sum(r => r.Result.Created)} anotaciones creadas · " +
                        $"{documentationReports.Sum(r => r.Result.Reused)} reutilizadas.\n" +
                        string.Join("\n", documentationReports.Select(r => r.ViewName)) +
                        (cleanedRelations.Count > 0 ? "\n" + string.Join("\n", cleanedRelations) : ""));
                    break;
                case GeoSiteRequestType.RefreshPolygonViewFilters:
                    var refreshed = 0;
                    using (var filterTx = new Transaction(doc, "3DS GeoSite - Actualizar filtros de vistas"))
                    {
                        StartTransaction(filterTx);
                        // Every view returned by ReadViews has its filters reapplied inside one
                        // transaction, and the count equals the number of rows processed.
                        foreach (var row in PolygonPlanService.ReadViews(doc))
                        {
                            PolygonViewFilterService.Apply(doc, (View)doc.GetElement(new ElementId(row.Id)));
                            refreshed++;
                        }
                        CommitTransaction(filterTx);
                    }
                    RefreshCatalog(app);
                    SetReady($"Filtros actualizados: {refreshed} vistas 3DS. Se conservó la selección de polígonos de cada vista.");
                    break;
                case GeoSiteRequestType.CreatePolygonPlans:
                    PolygonPlanService.Report polygonReport;
                    using (var polygonTx = new Transaction(doc, "3DS GeoSite - Plantas de poligonales"))
                    {
                        StartTransaction(polygonTx);
                        polygonReport = PolygonPlanService.Create(doc, request);
                        CommitTransaction(polygonTx);
                    }
                    // After commit, the first view in the report is opened and every created view
                    // name is listed.
                    uiDoc.RequestViewChange((View)doc.GetElement(new ElementId(polygonReport.ViewIds[0])));
                    RefreshCatalog(app);
                    SetReady($"Creadas: {polygonReport.ViewIds.Count} plantas 3DS · {polygonReport.Polygons} polígonos.\n" +
                        string.Join("\n", polygonReport.ViewIds.Select(id => doc.GetElement(new ElementId(id)).Name)));
                    break;

                // Both types share one Generate call; the request type only decides which counts
                // the message reports.
                case GeoSiteRequestType.GenerateConstructionTables:
                case GeoSiteRequestType.RegenerateConstructionTables:
                    ConstructionTableService.Report constructionReport;
                    using (var constructionTx = new Transaction(doc, "3DS GeoSite - Cuadros de construcción"))
                    {
                        StartTransaction(constructionTx);
                        constructionReport = ConstructionTableService.Generate(doc, request);
                        CommitTransaction(constructionTx);
                    }
                    uiDoc.RequestViewChange((View)doc.GetElement(new ElementId(constructionReport.ViewId)));
                    RefreshCatalog(app);
                    SetReady((request.Type == GeoSiteRequestType.RegenerateConstructionTables
                        ? $"Regeneradas: {constructionReport.Regenerated} vistas · {constructionReport.Rows} filas · " +
                          $"sin cuadro previo: {constructionReport.Missing}. Se mantienen las mismas vistas."
                        : $"Creadas: {constructionReport.Created} vistas independientes · " +
                          $"ya existentes: {constructionReport.Existing}. Usa REGENERAR para actualizarlas.") +
                        "\n" + string.Join("\n", constructionReport.ViewIds.Select(id => doc.GetElement(new ElementId(id)).Name)));
                    break;

                default:
                    throw new InvalidOperationException("La operación solicitada no es válida.");
            }

            GeoSiteLog.Write("EXECUTE_SUCCESS", request.Type.ToString());
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            _notifyResult = false;
            SetReady("Selección cancelada. No se realizó ningún cambio.");
            GeoSiteLog.Write("EXECUTE_CANCELLED", request?.Type.ToString());
        }
        catch (Exception ex)
        {
            // Any other failure, including the InvalidOperationException thrown by the checks and
            // transaction helpers, is shown on the status line with its message.
            _notifyResult = false;
            SetReady("La operación no pudo completarse: " + ex.Message);
            GeoSiteLog.Write("EXECUTE_ERROR", request?.Type.ToString(), ex);
        }
        finally
        {
            // Cleared before the window is released, so a request sent once SetBusy(false) runs is
            // not refused by TrySetRequest.
            lock (_sync) { _executing = false; }
            var window = _window;
            // While the native project north command reports pending, the window is left busy and
            // not restored here.
            if (!NativeProjectNorthCommand.IsPending)
                window?.Dispatcher.BeginInvoke(new Action(() => window.SetBusy(false)));

            // Types that use Revit picking or native commands, plus GenerateDocumentation, also
            // ask the window to restore itself after Revit, under the same pending check.
            if (request?.Type is GeoSiteRequestType.SelectReferencePoint or
                GeoSiteRequestType.CaptureTrueNorthDirection or
                GeoSiteRequestType.RotateProjectNorth or
                GeoSiteRequestType.CaptureProjectNorthDirection or
                GeoSiteRequestType.CaptureProjectNorthReference or
                GeoSiteRequestType.GenerateDocumentation)
                if (!NativeProjectNorthCommand.IsPending)
                    window?.Dispatcher.BeginInvoke(new Action(() => window.RestoreAfterRevit()));
        }
    }

    /// <summary>
    /// Types that need a writable document. SelectReferencePoint, CaptureTrueNorthDirection,
    /// CaptureProjectNorthDirection, RefreshProjectCatalog and SelectExistingTraverse are not
    /// listed, so they run on read-only projects.
    /// </summary>
    private static bool IsModelChange(GeoSiteRequestType type) => type is
        GeoSiteRequestType.CreatePropertyLine or GeoSiteRequestType.CreateAndGeoreference or
        GeoSiteRequestType.SetBaseCoordinates or GeoSiteRequestType.AlignSurveyToProjectBase or
        GeoSiteRequestType.SetTrueNorthAngle or GeoSiteRequestType.RotateProjectNorth or
        GeoSiteRequestType.CaptureProjectNorthReference or GeoSiteRequestType.ApplyPropertyLineStyle or
        GeoSiteRequestType.GenerateDocumentation or GeoSiteRequestType.GenerateConstructionTables or
        GeoSiteRequestType.RegenerateConstructionTables or GeoSiteRequestType.CreatePolygonPlans or
        GeoSiteRequestType.RefreshPolygonViewFilters;

    /// <summary>
    /// Reads the catalog here on the API thread and applies it on the window thread only if the
    /// context version is unchanged when the posted action runs. A catalog read before a document
    /// switch is dropped.
    /// </summary>
    private void RefreshCatalog(UIApplication app)
    {
        var catalog = ProjectCatalogService.Read(app);
        long context = GeoSiteSession.DocumentContextVersion;
        var window = _window;
        window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (GeoSiteSession.DocumentContextVersion == context)
                window!.UpdateProjectCatalog(catalog);
        }));
    }

    /// <summary>
    /// Finite-coordinate checks apply only to the three types that place coordinates. A picked
    /// internal point is checked for any type when present. The true north angle must be finite and
    /// within ±360: for example, 400 is rejected and -360 is accepted. Project north rotation is
    /// checked only for being finite.
    /// </summary>
    private static void ValidateRequest(GeoSiteRequest request)
    {
        if (request.Type is GeoSiteRequestType.CreatePropertyLine or
            GeoSiteRequestType.CreateAndGeoreference or GeoSiteRequestType.SetBaseCoordinates)
        {
            if (!double.IsFinite(request.GeoControlEastingMeters) ||
                !double.IsFinite(request.GeoControlNorthingMeters) ||
                !double.IsFinite(request.GeoControlElevationMeters))
                throw new InvalidOperationException("Las coordenadas de control deben ser números finitos.");
        }

        if (request.GeoControlInternalPoint is { } p &&
            (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
            throw new InvalidOperationException("El punto físico de control no es válido.");

        if (request.Type == GeoSiteRequestType.SetTrueNorthAngle &&
            (!double.IsFinite(request.TrueNorthDegrees) ||
             Math.Abs(request.TrueNorthDegrees) > 360))
            throw new InvalidOperationException("El ángulo de Norte Real debe ser un número entre -360° y 360°.");

        if (request.Type == GeoSiteRequestType.RotateProjectNorth &&
            !double.IsFinite(request.ProjectNorthRotationDegrees))
            throw new InvalidOperationException("El giro de Norte de Proyecto debe ser un número entre -360° y 360°.");
    }

    /// <summary>
    /// Converts any status other than Started into an exception, so callers never continue without
    /// an open transaction.
    /// </summary>
    private static void StartTransaction(Transaction transaction)
    {
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit no permitió iniciar la modificación del proyecto.");
    }

    /// <summary>
    /// Any commit status other than Committed becomes an exception, which Execute reports with the
    /// message to check the project warnings.
    /// </summary>
    private static void CommitTransaction(Transaction transaction)
    {
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit no confirmó la modificación. Revisa los avisos del proyecto antes de continuar.");
    }

    private static void StartGroup(TransactionGroup group)
    {
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit no permitió iniciar la operación sobre el proyecto.");
    }

    /// <summary>
    /// Assimilate merges the group's committed transactions into one undo entry, and any other
    /// status throws.
    /// </summary>
    private static void CommitGroup(TransactionGroup group)
    {
        if (group.Assimilate() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit no confirmó el grupo de modificaciones.");
    }

    /// <summary>
    /// The prompt is posted before PickPoint blocks for the pick, and the window is updated only
    /// after a point is actually picked.
    /// </summary>
    private void SelectReferencePoint(UIDocument uiDoc)
    {
        SetReady("Selecciona en Revit el punto físico que representa la coordenada de control. ESC para cancelar.");
        // Esc raises OperationCanceledException, so the posted update below never runs.
        var selected = uiDoc.Selection.PickPoint("3DS GeoSite: selecciona el punto físico de control");

        _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetSelectedInternalPoint(selected);
            _window.SetStatus("Punto físico de control capturado. Las coordenadas pueden provenir del derrotero o ser manuales.");
        }));
    }

    /// <summary>
    /// Falls back to the project base point's position when no point was picked.
    /// </summary>
    private static XYZ ResolveControlInternalPoint(Document doc, GeoSiteRequest request) =>
        request.GeoControlInternalPoint ?? BasePoint.GetProjectBasePoint(doc).Position;

    /// <summary>
    /// Orders and validates the points, then creates the boundary, stores its source points and
    /// applies the default style in one transaction. The session tracks it only after commit. The
    /// message shows the area Revit computes for the boundary, converted to m², while the log also
    /// records the area from the points. Returns 0, so Execute does not switch views.
    /// </summary>
    private long CreatePropertyLine(Document doc, GeoSiteRequest request)
    {
        var points = SurveyMath.OrderPoints(request.Points);
        SurveyMath.Validate(points);

        var controlPoint = ResolveControlInternalPoint(doc, request);
        PropertyLine? boundary;
        using (var transaction = new Transaction(doc, "3DS GeoSite - Crear Property Line"))
        {
            StartTransaction(transaction);
            boundary = PropertyLineService.CreateFromAbsoluteSharedCoordinates(
                doc, points, request.GeoControlEastingMeters,
                request.GeoControlNorthingMeters, controlPoint);
            ProjectCatalogService.SaveSource(boundary, points);
            PropertyLineStyleService.ApplyDefault(boundary, doc.ActiveView);
            CommitTransaction(transaction);
        }
        GeoSiteSession.TrackPropertyLine(boundary, points, request.GeoControlEastingMeters,
            request.GeoControlNorthingMeters, controlPoint);
        double area = SurveyMath.AreaSquareMeters(points);
        double perimeter = SurveyMath.PerimeterMeters(points);
        double areaSquareMeters = UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(boundary), UnitTypeId.SquareMeters);
        GeoSiteLog.Write("PROPERTY_LINE_CREATED", JsonSerializer.Serialize(new
        {
            Document = doc.Title, BoundaryId = boundary.Id.Value, ViewId = (long?)null,
            request.GeoControlEastingMeters, request.GeoControlNorthingMeters,
            Area = area, AreaSquareMeters = areaSquareMeters, Perimeter = perimeter
        }));
        SetReady($"Polígono creado · área {areaSquareMeters:N3} m² · perímetro {perimeter:N3} m · lindero {boundary.Id.Value}. Crea sus vistas desde VISTAS.");
        return 0;
    }

    /// <summary>
    /// Reads the current angle before any change so that moving shared coordinates to the control
    /// point keeps the existing rotation. Coordinate placement and boundary creation are two
    /// transactions inside one group, so a failed check after both commits rolls back everything.
    /// </summary>
    private long CreateAndGeoreference(Document doc, GeoSiteRequest request)
    {
        var points = SurveyMath.OrderPoints(request.Points);
        SurveyMath.Validate(points);

        var controlPoint = ResolveControlInternalPoint(doc, request);
        var preservedAngle = SharedCoordinatesService.GetCurrentAngleRadians(doc);
        PropertyLine? boundary;
        using var group = new TransactionGroup(doc, "3DS GeoSite V1.0.1 - Georreferenciar");
        StartGroup(group);
        try
        {
            using (var coordinateTx = new Transaction(doc, "3DS GeoSite - Coordenada de control"))
            {
                StartTransaction(coordinateTx);
                SharedCoordinatesService.SetSharedCoordinatesAtPoint(doc, controlPoint,
                    request.GeoControlEastingMeters, request.GeoControlNorthingMeters,
                    request.GeoControlElevationMeters, preservedAngle);
                // Regenerates so that the survey alignment and later position reads see the new
                // shared coordinates.
                doc.Regenerate();
                if (request.AlignSurveyToProjectBase)
                    SharedCoordinatesService.AlignSurveyPointToProjectBase(doc, true);
                CommitTransaction(coordinateTx);
            }

            using (var createTx = new Transaction(doc, "3DS GeoSite - Crear Property Line"))
            {
                StartTransaction(createTx);
                boundary = PropertyLineService.CreateFromAbsoluteSharedCoordinates(
                    doc, points, request.GeoControlEastingMeters,
                    request.GeoControlNorthingMeters, controlPoint);
                ProjectCatalogService.SaveSource(boundary, points);
                PropertyLineStyleService.ApplyDefault(boundary, doc.ActiveView);
                doc.Regenerate();
                CommitTransaction(createTx);
            }

            // Validation runs after both transactions commit but before the group is merged, so a
            // throw here still undoes the georeferencing.
            var validation = PropertyLineValidationService.Validate(doc, boundary, points,
                request.GeoControlElevationMeters);
            double worstHorizontalError = validation.MaxHorizontalErrorMeters;

            var control = doc.ActiveProjectLocation.GetProjectPosition(controlPoint);
            double actualEasting = UnitUtils.ConvertFromInternalUnits(control.EastWest, UnitTypeId.Meters);
            double actualNorthing = UnitUtils.ConvertFromInternalUnits(control.NorthSouth, UnitTypeId.Meters);
            double actualElevation = UnitUtils.ConvertFromInternalUnits(control.Elevation, UnitTypeId.Meters);
            // Horizontal error of the control point in metres. For example, offsets of 0.003 E and
            // 0.004 N give 0.005, which is not greater than 0.005 and therefore passes.
            double controlHorizontalError = Math.Sqrt(
                Math.Pow(actualEasting - request.GeoControlEastingMeters, 2) +
                Math.Pow(actualNorthing - request.GeoControlNorthingMeters, 2));
            // The IsFinite tests are needed because a NaN error would make the > comparisons false
            // and pass silently.
            if (!double.IsFinite(controlHorizontalError) ||
                controlHorizontalError > 0.005 ||
                !double.IsFinite(actualElevation) ||
                Math.Abs(actualElevation - request.GeoControlElevationMeters) > 0.005)
                throw new InvalidOperationException("La coordenada compartida del punto de control no coincide con la solicitada.");

            var finalState = ProjectStateService.Read(doc);
            // When alignment was requested, the survey point must lie within 0.005 m of the
            // project base point, be unpinned and be clipped.
            if (request.AlignSurveyToProjectBase)
            {
                var projectBase = BasePoint.GetProjectBasePoint(doc);
                var surveyPoint = BasePoint.GetSurveyPoint(doc);
                double distanceMeters = UnitUtils.ConvertFromInternalUnits(
                    projectBase.Position.DistanceTo(surveyPoint.Position), UnitTypeId.Meters);
                if (distanceMeters > 0.005 ||
                    surveyPoint.Pinned || !surveyPoint.Clipped)
                    throw new InvalidOperationException("El Survey Point no quedó alineado al Project Base Point y Libre · Clipped.");
            }
            // Merged only after every check passes; the final state was read before this and is
            // logged after.
            CommitGroup(group);

            GeoSiteLog.Write("NATIVE_BOUNDARY_VALIDATED", JsonSerializer.Serialize(new
            {
                Document = doc.Title, ProjectPath = doc.PathName,
                BoundaryId = boundary.Id.Value,
                ControlCoordinates = new
                {
                    Easting = actualEasting, Northing = actualNorthing,
                    Elevation = actualElevation, ErrorMeters = controlHorizontalError
                },
                validation, FinalState = finalState
            }));
            // The boundary is tracked only after the group is merged, so rolled-back boundaries
            // are never recorded.
            GeoSiteSession.TrackPropertyLine(boundary, points, request.GeoControlEastingMeters,
                request.GeoControlNorthingMeters, controlPoint);
            SetReady($"Polígono georreferenciado · error X/Y {worstHorizontalError:F6} m · área {validation.AreaRevitSquareMeters:N3} m² · lindero {boundary.Id.Value}. Crea sus vistas desde VISTAS.");
            return 0;
        }
        catch
        {
            // After a successful CommitGroup the status is no longer Started, so a later failure
            // rethrows without attempting a rollback.
            if (group.GetStatus() == TransactionStatus.Started)
                group.RollBack();
            throw;
        }
    }

    /// <summary>
    /// One transaction sets the project base point coordinates and optionally aligns the survey
    /// point; the message echoes the requested values with three decimals.
    /// </summary>
    private void SetBaseCoordinates(Document doc, GeoSiteRequest request)
    {
        using var transaction = new Transaction(doc, "3DS GeoSite - Coordenadas Project Base Point");
        StartTransaction(transaction);

        SharedCoordinatesService.SetProjectBaseCoordinates(doc,
            request.GeoControlEastingMeters,
            request.GeoControlNorthingMeters,
            request.GeoControlElevationMeters);

        if (request.AlignSurveyToProjectBase)
            SharedCoordinatesService.AlignSurveyPointToProjectBase(doc, true);

        CommitTransaction(transaction);
        SetReady($"Project Base Point: E {request.GeoControlEastingMeters:N3} / " +
                 $"N {request.GeoControlNorthingMeters:N3} / " +
                 $"Z {request.GeoControlElevationMeters:N3} m.");
    }

    private void AlignSurvey(Document doc)
    {
        using var transaction = new Transaction(doc, "3DS GeoSite - Alinear Survey Point");
        StartTransaction(transaction);
        SharedCoordinatesService.AlignSurveyPointToProjectBase(doc, true);
        CommitTransaction(transaction);
        SetReady("Survey Point alineado al Project Base Point y dejado Libre · Clipped.");
    }

    /// <summary>
    /// Converts the current angle from radians to degrees and passes only the difference. For
    /// example, with a current angle of 10° and a requested 25°, it rotates by 15°.
    /// </summary>
    private void SetTrueNorth(Document doc, double degrees)
    {
        var current = SharedCoordinatesService.GetCurrentAngleRadians(doc) * 180d / Math.PI;
        SetReady(ProjectNorthService.ApplyTrueNorthRotation(doc, degrees - current));
    }

    /// <summary>
    /// Picks an origin and then a direction point, ignores Z, and rejects points less than 1e-6
    /// internal units apart. Passing Atan2 the arguments as (dx, dy) gives an azimuth clockwise
    /// from +Y: (0,1) gives 0°, (1,0) gives 90°, and (-1,0) gives -90°.
    /// </summary>
    private void CaptureTrueNorthDirection(UIDocument uiDoc)
    {
        SetReady("Marca dos puntos: origen y dirección del Norte Real.");

        var origin = uiDoc.Selection.PickPoint("3DS GeoSite: origen de Norte Real");
        var direction = uiDoc.Selection.PickPoint("3DS GeoSite: dirección de Norte Real");

        double dx = direction.X - origin.X;
        double dy = direction.Y - origin.Y;

        if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
            throw new InvalidOperationException("Los dos puntos son coincidentes.");

        double degrees = Math.Atan2(dx, dy) * 180d / Math.PI;

        _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetCapturedTrueNorthDegrees(degrees);
            _window.SetStatus($"Dirección de Norte Real capturada: {degrees:F4}°.");
        }));
    }

    /// <summary>
    /// Uses the same two-pick flow and coincidence guard. It keeps the raw vector and its document
    /// in fields, and ProjectNorthService turns the vector into the rotation shown in the window.
    /// </summary>
    private void CaptureProjectNorthDirection(UIDocument uiDoc, bool horizontal)
    {
        SetReady("Marca dos puntos sobre la referencia del norte real.");
        var origin = uiDoc.Selection.PickPoint("3DS GeoSite: origen del eje de Project North");
        var direction = uiDoc.Selection.PickPoint("3DS GeoSite: dirección del eje");
        double dx = direction.X - origin.X, dy = direction.Y - origin.Y;
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
            throw new InvalidOperationException("Los dos puntos son coincidentes.");
        _capturedNorthDirection = direction - origin;
        _capturedNorthDocument = uiDoc.Document;
        SetCapturedProjectRotation(ProjectNorthService.TrueNorthRotationForAxis(uiDoc.Document,
            direction - origin, horizontal));
    }

    /// <summary>
    /// The log entry and the language choice run on the window thread inside the posted action, not
    /// on the API thread.
    /// </summary>
    private void SetCapturedProjectRotation(double degrees)
    {
        _window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _window.SetCapturedProjectNorthRotationDegrees(degrees);
            GeoSiteLog.Write("PROJECT_NORTH_REFERENCE_CAPTURED", $"Degrees={degrees:R}");
            _window.SetStatus(Localization.UiLanguage.Current.Choose(
                $"Referencia capturada: {degrees:F4}°. Pulsa ALINEAR VISTA.",
                $"Reference captured: {degrees:F4}°. Click ALIGN VIEW."));
        }));
    }

    private void RotateProjectNorth(UIApplication app, double requestedDegrees,
        bool useReference, bool horizontal)
    {
        SetReady(NativeProjectNorthCommand.Rotate(app, requestedDegrees));
    }

    /// <summary>
    /// Copies _window and _notifyResult when called, so a later change, such as a catch block
    /// clearing the flag, does not alter how an already posted message is shown.
    /// </summary>
    private void SetReady(string text)
    {
        var window = _window;
        bool notify = _notifyResult;
        window?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (notify) window.ShowOperationResult(text);
            else window.SetStatus(text);
        }));
    }

    /// <summary>
    /// Name that Revit requires from every IExternalEventHandler to identify the handler.
    /// </summary>
    public string GetName() => "3DS GeoSite V1.0.1 Modeless External Event";
}
