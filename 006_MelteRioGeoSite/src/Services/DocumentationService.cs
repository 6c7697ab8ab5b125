/*
 * Builds annotations for the property lines visible in plan views, working inside Revit
 * sub-transactions that must run within an already open transaction. GenerateForViews prepares
 * each chosen view by applying the polygon filter and the documentation margin, then regenerating.
 * It collects the property lines still visible and passes a per-view request to GenerateInView.
 * GenerateInView tries layout strategies in order and rolls back an attempt that fails for lack of
 * space or text fit. ReadSegments ties each boundary curve to the native segment element that
 * hosts it and to an endpoint reference, which later annotation steps place against.
 */
using MelteRio.GeoSite.Models;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Crea documentación geométrica determinística directamente con las API nativas de Revit.
/// </summary>
public static partial class DocumentationService
{
  public const string PointCircleLineStyle = "3DS_POINT_CIRCLES";
  public const double SquareMetersPerSquareVara = 0.7050122848390633;

  /// <summary>
  /// Returns an empty list for non-plan or template views. A null boundary set from
  /// PolygonPlanService means no restriction, so every property line the view-scoped collector
  /// finds is kept; otherwise a line is kept only if its UniqueId is in the set.
  /// </summary>
  public static List<long> VisibleBoundaryIds(Document doc, View view)
  {
    if (view is not ViewPlan || view.IsTemplate)
      return new();
    var bound = PolygonPlanService.Boundaries(view);
    return new FilteredElementCollector(doc, view.Id).OfClass(typeof(PropertyLine))
      .Where(l => bound == null || bound.Contains(l.UniqueId))
      .Select(l => l.Id.Value)
      .ToList();
  }

  /// <summary>
  /// Lists non-template floor, area and engineering plans sorted by name, dropping views with no
  /// visible property lines. It runs VisibleBoundaryIds once per view, and the count it returns
  /// goes into the label together with the view scale.
  /// </summary>
  public static List<Models.CatalogOption> ReadViews(Document doc) =>
    new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
      .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.AreaPlan || v.ViewType == ViewType.EngineeringPlan))
      .OrderBy(v => v.Name)
      .Select(v => new { View = v, Ids = VisibleBoundaryIds(doc, v) })
      .Where(v => v.Ids.Count > 0)
      .Select(v => new Models.CatalogOption { Id = v.View.Id.Value, Label = $"{v.View.Name} · {v.Ids.Count} polígonos · 1:{v.View.Scale}" })
      .ToList();

  public static List<ViewReport> GenerateForViews(Document doc, GeoSiteRequest request)
  {
    // SubTransaction can only start while a transaction is open, so the check fails early with a
    // readable message.
    if (!doc.IsModifiable)
      throw new InvalidOperationException("La documentación requiere una operación activa en Revit.");
    if (request.DocumentationViewIds.Count == 0)
      throw new InvalidOperationException("Selecciona al menos una vista de planta para documentar.");
    using var transaction = new SubTransaction(doc);
    transaction.Start();
    var reports = new List<ViewReport>();
    // Distinct makes an id that was selected twice document its view only once.
    foreach (var id in request.DocumentationViewIds.Distinct())
    {
      // A deleted element or one that is no longer a non-template plan stops the whole run.
      if (doc.GetElement(new ElementId(id)) is not ViewPlan view || view.IsTemplate)
        throw new InvalidOperationException("Una de las vistas elegidas ya no está disponible. Actualiza la lista de vistas.");
      PolygonViewFilterService.Apply(doc, view);
      PolygonPlanService.EnsureDocumentationMargin(doc, view, 30d);
      // Regeneration makes the filter and margin changes visible to the view-scoped collector
      // below.
      doc.Regenerate();
      // La vista documenta todos los polígonos que siguen visibles después de su filtro.
      var ids = VisibleBoundaryIds(doc, view);
      if (ids.Count == 0)
        throw new InvalidOperationException($"La vista {view.Name} no contiene polígonos visibles para documentar.");
      // Keeps the caller's type and formatting choices but replaces the line ids with this view's
      // visible lines and documents every traverse.
      var viewRequest = new GeoSiteRequest
      {
        ExistingLineIds = ids, DocumentAllTraverses = true,
        BearingTypeId = request.BearingTypeId, CoordinateTypeId = request.CoordinateTypeId,
        PointNamesOnly = request.PointNamesOnly, IncludeBearingAnnotations = request.IncludeBearingAnnotations,
        PointTextTypeId = request.PointTextTypeId, PointCircleDiameterMillimeters = request.PointCircleDiameterMillimeters,
        AreaTypeId = request.AreaTypeId, NorthTypeId = request.NorthTypeId,
        AnnotationOffsetMillimeters = request.AnnotationOffsetMillimeters
      };
      try
      {
        var report = GenerateInView(doc, viewRequest, view);
        // Settings are saved only after the view's generation succeeded.
        DocumentationViewSettings.Save(view, viewRequest);
        reports.Add(new ViewReport(view.Id.Value, view.Name, report));
      }
      catch (Exception ex)
      {
        // The original exception stays as the inner exception, and the view name is added to the
        // message.
        throw new InvalidOperationException($"No se pudo documentar «{view.Name}»: {ex.Message} Se conservaron todas las vistas anteriores.", ex);
      }
    }
    // Committed only after every view has succeeded, so one failure leaves the outer
    // sub-transaction uncommitted.
    transaction.Commit();
    GeoSiteLog.Write("DOCUMENTATION_VIEWS", System.Text.Json.JsonSerializer.Serialize(reports));
    return reports;
  }

  /// <summary>
  /// The bearing tag family is checked only when bearing annotations are requested. Points-only
  /// mode needs a text note type; otherwise a spot-coordinate dimension type is required. The north
  /// symbol is optional when its id is zero or negative, and the area text type is always required.
  /// </summary>
  private static void ValidateTypes(Document doc, GeoSiteRequest request)
  {
    if (request.IncludeBearingAnnotations && GetType<FamilySymbol>(doc, request.BearingTypeId, "rumbo").Category?.Id.Value != (long)BuiltInCategory.OST_SitePropertyLineSegmentTags)
      throw new InvalidOperationException("Elige una familia de etiqueta de segmento de línea de propiedad.");
    if (request.PointNamesOnly) GetType<TextNoteType>(doc, request.PointTextTypeId, "texto de punto");
    else if (GetType<DimensionType>(doc, request.CoordinateTypeId, "coordenadas").StyleType != DimensionStyleType.SpotCoordinate)
      throw new InvalidOperationException("El tipo de coordenadas no es una coordenada puntual.");
    var north = request.NorthTypeId > 0 ? GetType<FamilySymbol>(doc, request.NorthTypeId, "norte") : null;
    if (north != null && north.Category?.Id.Value != (long)BuiltInCategory.OST_GenericAnnotation)
      throw new InvalidOperationException("El norte debe ser una familia de anotación genérica.");
    GetType<TextNoteType>(doc, request.AreaTypeId, "área");
  }
  /// <summary>
  /// The `as` cast makes an id of the wrong element class fail the same way as a missing id, with
  /// the role named in the message.
  /// </summary>
  private static T GetType<T>(Document doc, long id, string role) where T : Element =>
    doc.GetElement(new ElementId(id)) as T ?? throw new InvalidOperationException($"Selecciona el tipo cargado para {role}.");

  /// <summary>
  /// Requires exactly one closed loop made only of lines and circular arcs.
  /// IncludeNonVisibleObjects and ComputeReferences are set so the segment geometry yields
  /// references even for edges hidden in the view.
  /// </summary>
  private static List<Segment> ReadSegments(PropertyLine line, View view)
  {
    var boundary = RevitCompatibility.GetBoundary(line);
    if (boundary.Count != 1 || boundary[0].Any(c => c is not (Line or Arc)))
      throw new InvalidOperationException($"Lindero {line.Id.Value}: se requiere un contorno único de rectas y arcos circulares.");
    var nativeEdges = new List<(NativeEdge Edge, Reference Hosted)>();
    var options = new Options { ComputeReferences = true, View = view, IncludeNonVisibleObjects = true };
    // Each dependent property-line segment element contributes its edges, paired with a Reference
    // to that element for tagging.
    foreach (var id in line.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_SitePropertyLineSegment)))
      if (line.Document.GetElement(id) is { } tag)
        foreach (var edge in NativeEdges(tag.get_Geometry(options), Transform.Identity)) nativeEdges.Add((edge, new Reference(tag)));
    var nativeTraverse = NativeEdges(line.get_Geometry(options), Transform.Identity).ToList();
    var segments = new List<Segment>();
    foreach (var curve in boundary[0])
    {
      var a = curve.GetEndPoint(0); var z = curve.GetEndPoint(1);
      var references = nativeEdges.Where(h => SameEnds(h.Edge, a, z)).ToList();
      // Zero matches also throw, because the distinct count is then 0. Two different segment
      // elements sharing the same ends are treated as ambiguous.
      if (references.Select(h => h.Hosted.ElementId.Value).Distinct().Count() != 1)
        throw new InvalidOperationException($"No se pudo identificar un único segmento nativo del lindero {line.Id.Value}.");
      var tagReference = references[0].Hosted;
      // Searches the line's own geometry first, then the segment edges. It picks whichever
      // endpoint reference lies at the curve start a, so an edge stored reversed still yields a's
      // reference. The reference is null when no edge matches.
      var nativeReference = nativeTraverse.Concat(references.Select(h => h.Edge)).FirstOrDefault(v => SameEnds(v, a, z))
        is { } native ? (native.A.DistanceTo(a) < 0.0001 ? native.Start : native.End) : null;
      segments.Add(new Segment(a, z, tagReference, nativeReference, curve));
    }
    // Logs how many hosted edges were found and how many curves received tag and vertex
    // references.
    GeoSiteLog.Write("DOCUMENTATION_REFERENCES", $"Boundary={line.Id.Value}; native segment hosts={nativeEdges.Count}; matched tags={segments.Count(r => r.TagReference != null)}; vertices={segments.Count(r => r.StartReference != null)}");
    return segments;
  }
  /// <summary>
  /// Recurses into geometry instances and composes each instance transform with the parent's, so
  /// nested symbol geometry lands in model coordinates. Unbound curves are skipped because they
  /// have no endpoints.
  /// </summary>
  private static IEnumerable<NativeEdge> NativeEdges(GeometryElement? geometry, Transform transform)
  {
    if (geometry == null) yield break;
    foreach (var obj in geometry)
    {
      if (obj is Curve c && c.IsBound)
        yield return new NativeEdge(transform.OfPoint(c.GetEndPoint(0)), transform.OfPoint(c.GetEndPoint(1)), c.GetEndPointReference(0), c.GetEndPointReference(1));
      else if (obj is GeometryInstance instance)
        foreach (var edge in NativeEdges(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform))) yield return edge;
    }
  }
  /// <summary>
  /// Compares both orientations with a tolerance of 0.0001 internal length units.
  /// </summary>
  private static bool SameEnds(NativeEdge e, XYZ a, XYZ b) =>
    e.A.DistanceTo(a) < 0.0001 && e.Z.DistanceTo(b) < 0.0001 || e.A.DistanceTo(b) < 0.0001 && e.Z.DistanceTo(a) < 0.0001;

  /// <summary>
  /// Uses the active view if it is a plan, otherwise the first non-template plan; First throws when
  /// the document has none.
  /// </summary>
  internal static IEnumerable<(Element Tag, XYZ Start, XYZ End, bool Arc)> NativeBearingTargets(PropertyLine line)
  {
    var doc = line.Document;
    var view = doc.ActiveView as ViewPlan ?? new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First(v => !v.IsTemplate);
    return ReadSegments(line, view).Select(s => (doc.GetElement(s.TagReference.ElementId), s.A, s.Z, s.Curve is Arc)).ToList();
  }
  private static bool SameEnds(Curve c, XYZ a, XYZ b) => c.IsBound &&
    (c.GetEndPoint(0).DistanceTo(a) < 0.0001 && c.GetEndPoint(1).DistanceTo(b) < 0.0001
     || c.GetEndPoint(0).DistanceTo(b) < 0.0001 && c.GetEndPoint(1).DistanceTo(a) < 0.0001);

  /// <summary>
  /// Documents the currently active view with the request exactly as given.
  /// </summary>
  public static Report Generate(Document doc, GeoSiteRequest request) =>
    GenerateInView(doc, request, doc.ActiveView);

  private static Report GenerateInView(Document doc, GeoSiteRequest request, View view)
  {
    // Si un texto no cabe o no hay espacio, se deshace el intento y se prueba la siguiente estrategia.
    var strategies = request.PointNamesOnly ? new[] { 0 } : new[] { 7, 0 };
    for (var strategy = 0; strategy < strategies.Length; strategy++)
    {
      using var transaction = new SubTransaction(doc);
      transaction.Start();
      try
      {
        var report = GenerateInViewAttempt(doc, request, view, strategies[strategy]);
        transaction.Commit();
        return report;
      }
      catch (InvalidOperationException ex) when (
        strategy < strategies.Length - 1 && (ex.Message.StartsWith("No hay espacio", StringComparison.Ordinal) || ex.Message.StartsWith("El texto de área", StringComparison.Ordinal)))
      {
        // The rollback discards the partial annotations from the failed attempt before the next
        // strategy starts from the same state.
        transaction.RollBack();
        GeoSiteLog.Write("LAYOUT_RETRY", $"View={view.Id.Value}; estrategia siguiente={strategies[strategy + 1]}; causa={ex.Message}");
      }
    }

    throw new InvalidOperationException("No se encontró una distribución legible. Se conservó la documentación anterior.");
  }
}
