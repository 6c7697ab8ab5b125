/*
 * Keeps generated site annotations aligned with their plan view, ties each generated element to
 * its owning boundary through extensible storage, and places fallback "crowded" annotations. Mark
 * writes a boundary UniqueId under a fixed schema GUID, and GeneratedBoundary and IsGenerated read
 * it back; RefreshOrientation uses that marker to limit rotation to generated notes and north
 * symbols. LayoutContext holds per-view state (occupied boxes, boundary edges, leader legs, point
 * circles, crop polygon) that CrowdingCost scores candidates against. Each crowded placement
 * registers its body through AddOccupied so later candidates see it, and records a role string so
 * AppendCrowdingWarning can add one localized warning.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using MelteRio.GeoSite.Localization;
using Box = MelteRio.GeoSite.Services.DocumentationLayout.Box;
using Point = MelteRio.GeoSite.Services.DocumentationLayout.Point;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Groups the native drawing helpers and validators for GeoSite.
/// </summary>
public static partial class DocumentationService
{
    /// <summary>
    /// Rotates generated caption text and north markers to follow the current view.
    /// </summary>
    internal static void RefreshOrientation(Document doc)
    {
        // Every text note in the document is scanned, but only notes carrying the
        // generated-boundary marker and not belonging to RoutedCoordinateService go on to the
        // rotation checks.
        foreach (var note in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
        {
            if (DocumentationService.GeneratedBoundary(note) == null || RoutedCoordinateService.IsPart(note))
                continue;
            var view = doc.GetElement(note.OwnerViewId) as ViewPlan;
            if (view == null)
                continue;
            // A note is rotated only if its text contains both area unit strings or its type name
            // starts with the point prefix; other generated notes keep their angle.
            bool placedArea = note.Text.Contains("m²") && note.Text.Contains("vrs²");
            bool placedPoint = doc.GetElement(note.GetTypeId()).Name.StartsWith("3DS_POINT_", StringComparison.Ordinal);
            if (!placedArea && !placedPoint)
                continue;
            // The angle comes from the note's base direction projected onto the view's up and
            // right axes. For example, a base direction equal to view right gives atan2(0, 1) = 0
            // and is skipped, while one along view up gives π/2 and is rotated by −π/2 about the
            // view direction through the note's origin, back onto the right axis.
            double angle = Math.Atan2(note.BaseDirection.DotProduct(view.UpDirection),
                note.BaseDirection.DotProduct(view.RightDirection));
            // The 1e-8 radian threshold leaves notes that are already aligned untouched, so no
            // rotation is issued for them.
            if (Math.Abs(angle) > 1e-8)
                ElementTransformUtils.RotateElement(doc, note.Id,
                    Line.CreateUnbound(note.Coord, view.ViewDirection), -angle);
        }
        // North symbols are matched by family name, must carry the generated marker, and must not
        // belong to RoutedCoordinateService; OrientNorth does the actual orientation.
        foreach (var instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>())
            if (instance.Symbol.FamilyName == DocumentationAssets.NorthFamilyName && DocumentationService.GeneratedBoundary(instance) != null
                && !RoutedCoordinateService.IsPart(instance))
                OrientNorth(doc, instance);
    }

    /// <summary>
    /// Thin forward to CoordinateCaptionService.SetPoint; PlaceCrowdedCoordinate calls it and then
    /// checks that the prefix was kept.
    /// </summary>
    private static void SetPointPrefix(SpotDimension spot, string prefix)
    {
        CoordinateCaptionService.SetPoint(spot, prefix);
    }

    /// <summary>
    /// Reports whether the existing tag already targets the exact boundary edge from edited parcel data.
    /// </summary>
    private static bool IsTagOnSegment(IndependentTag tag, Segment segment, Document doc)
    {
        // Each tagged reference is tried with progressively costlier checks: same element id as
        // the segment's tag reference, then the element's location curve, then its view geometry
        // edges, then the referenced geometry object, then the subelement geometry. The first
        // check whose curve has the segment's A and Z ends returns true.
        foreach (var taggedReference in tag.GetTaggedReferences())
        {
            try
            {
                if (segment.TagReference?.ElementId == taggedReference.ElementId)
                    return true;
                var taggedElement = doc.GetElement(taggedReference.ElementId);
                if (taggedElement?.Location is LocationCurve taggedLocation && SameEnds(taggedLocation.Curve, segment.A, segment.Z))
                    return true;
                var documentView = doc.GetElement(tag.OwnerViewId) as View;
                // Geometry is read in the tag's owner view with non-visible objects included, so
                // edges hidden in that view are still compared.
                if (taggedElement != null && NativeEdges(taggedElement.get_Geometry(new Options { View = documentView, IncludeNonVisibleObjects = true }),
                    Transform.Identity).Any(c => SameEnds(c, segment.A, segment.Z)))
                    return true;
                // Revit can expose a direct edge reference even when it is not
                // returned inside the public opaque-solid edge loop.
                if (taggedElement?.GetGeometryObjectFromReference(taggedReference) is Curve taggedCurve
                    && SameEnds(taggedCurve, segment.A, segment.Z))
                    return true;
                // The subelement path is the last fallback, for references that resolve only
                // through Document.GetSubelement.
                if (doc.GetSubelement(taggedReference)?.GetGeometryObject(documentView) is Curve subElementCurve
                    && SameEnds(subElementCurve, segment.A, segment.Z))
                    return true;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The reference may point to a deleted or unsupported geometric object; try the next one.
            }
        }
        // Reached when no reference matches, including a tag with no references or one where every
        // attempt threw.
        return false;
    }

    /// <summary>
    /// Fixed schema identity; entities written under this GUID are found only while Lookup uses the
    /// same value.
    /// </summary>
    private static readonly Guid GeneratedGuid = new("6465aadf-61d7-4b57-b279-2fd4c29f8927");
    private static Autodesk.Revit.DB.ExtensibleStorage.Schema GeneratedSchema
    {
        get
        {
            // Reusing a looked-up schema avoids building a second schema with the same GUID.
            var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(GeneratedGuid);
            if (existing != null)
                return existing;
            var builder = new SchemaBuilder(GeneratedGuid);
            builder.SetSchemaName("MelteRioGeoSiteDocumentation");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            // The single string field holds the owning PropertyLine's UniqueId.
            builder.AddSimpleField("Boundary", typeof(string));
            return builder.Finish();
        }
    }

    /// <summary>
    /// Marks a drawing created from editable geometry with its owning boundary.
    /// </summary>
    internal static void Mark(Element e, PropertyLine line)
    {
        // Reading this property creates the schema on the first mark, which is why the readers
        // below only look it up.
        var schema = GeneratedSchema;
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Boundary"), line.UniqueId);
        // Setting an entity of this schema replaces any earlier one, so re-marking moves the
        // element to the new boundary.
        e.SetEntity(entity);
        // Spot dimensions also receive the coordinate-caption marker, so both services can
        // recognize them.
        if (e is SpotDimension spot)
            CoordinateCaptionService.Mark(spot, line);
    }

    /// <summary>
    /// Returns the immutable boundary UID embedded only in generated geometry.
    /// </summary>
    public static string GeneratedBoundary(Element e)
    {
        // Lookup never creates the schema, so reading returns null before anything has been marked
        // and null for unmarked elements.
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(GeneratedGuid);
        if (schema == null)
            return null;
        var entity = e.GetEntity(schema);
        return entity.IsValid() ? entity.Get<string>(schema.GetField("Boundary")) : null;
    }

    private static bool IsGenerated(Element e, List<PropertyLine> lines)
    {
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(GeneratedGuid);
        if (schema == null) return false;
        var entity = e.GetEntity(schema);
        // True only when the stored UniqueId equals one of the given lines; an empty list always
        // yields false.
        return entity.IsValid() && lines.Any(l => l.UniqueId == entity.Get<string>(schema.GetField("Boundary")));
    }

    /// <summary>
    /// Runs many annotation placements in algorithm order while caching the stable, local
    /// answers that otherwise force Revit to regenerate dimensions over and over.
    /// </summary>
    private sealed partial class LayoutContext
    {
        private readonly Document _doc;
        private readonly View _view;
        private readonly XYZ _right;
        private readonly XYZ _up;
        private readonly XYZ _origin;
        private readonly double _offset;
        private readonly double _gap;
        private readonly List<(Point A, Point B)> _edges;
        /// <summary>
        /// Leader legs stored as 2D segments keyed by tag id; CrowdingCost counts how many cross a
        /// candidate body.
        /// </summary>
        private readonly List<(long Id, Point A, Point B)> _leaders = new();
        private readonly List<Segment> _segments;
        /// <summary>
        /// View crop polygon; when null, CrowdingCost applies no out-of-crop penalty.
        /// </summary>
        private readonly List<Point> _crop;
        private readonly bool _preferOutside;
        private readonly Dictionary<DocumentationLayout.Point, HashSet<int>> _pointExitClusters =
            new Dictionary<DocumentationLayout.Point, HashSet<int>>();
        /// <summary>
        /// Annotation bodies keyed by element id, so re-adding the same element replaces its box
        /// instead of duplicating it.
        /// </summary>
        private readonly Dictionary<long, Box> _occupied = new();
        private readonly List<(Point Center, double Radius)> _pointCircles = new();
        private readonly Dictionary<long, CoordinatePlacement> _generatedCoordinates = new();
        // Cached coordinate text bodies, keyed by the coordinate state of each annotation.
        private readonly Dictionary<CoordinateCacheKey, Box> _coordinateTextBodies = new();
        /// <summary>
        /// Caps the optional cache verification at 12 comparisons per layout context.
        /// </summary>
        private int _coordinateCacheChecks;
        /// <summary>
        /// A set of role strings, so repeated roles such as two identical labels count once in the
        /// warning.
        /// </summary>
        private readonly HashSet<string> _crowded = new();

        private Box? CoordinateTextBox(SpotDimension spot, bool includeSymbol = false, int fit = 0)
        {
            // During exact-fit recursion every candidate must be measured after an
            // actual Revit mutation; never reuse a transient layout measurement.
            if (fit > 0)
                return CoordinateTextBoxUncached(spot, includeSymbol, fit);
            CoordinateCacheKey key = CoordinateState(spot);
            // The cache key is the spot's coordinate state; matching state reuses a measurement
            // without regenerating.
            if (!_coordinateTextBodies.TryGetValue(key, out Box body))
            {
                // A failed measurement returns null and is not cached, so a later call measures
                // again.
                if (CoordinateTextBoxUncached(spot) is not { } measured)
                    return null;
                body = measured;
                _coordinateTextBodies[CoordinateState(spot)] = body;
            }
            else if (_coordinateCacheChecks < 12
                     && AppContext.TryGetSwitch("MelteRio.GeoSite.VerifyCoordinateCache", out bool verify)
                     && verify)
            {
                // Developer-only differential guard for the cached measurements.
                _coordinateCacheChecks++;
                if (CoordinateTextBoxUncached(spot) is not { } live)
                    throw new InvalidOperationException("Revit no pudo verificar la medición de coordenadas.");
                // The error is the largest side difference, divided by the view scale to get paper
                // size, in millimetres. For example, a 0.5 ft difference at 1:100 gives 0.005 ft ≈
                // 1.52 mm, far above the 0.002 mm tolerance, so the check throws.
                double error = UnitUtils.ConvertFromInternalUnits(new[]
                {
                    Math.Abs(body.Left - live.Left), Math.Abs(body.Right - live.Right),
                    Math.Abs(body.Bottom - live.Bottom), Math.Abs(body.Top - live.Top)
                }.Max() / _view.Scale, UnitTypeId.Millimeters);
                GeoSiteLog.Write("COORDINATE_CACHE_VERIFIED", JsonSerializer.Serialize(new
                {
                    view = _view.Id.Value,
                    point = spot.Id.Value,
                    maxErrorMm = error,
                }), null);
                if (error > 0.002)
                    throw new InvalidOperationException("La medición reutilizada no coincide con la comprobación nativa.");
            }
            // The symbol box is merged only when it can be measured; otherwise the text body alone
            // is returned.
            if (!includeSymbol)
                return body;
            return CoordinateSymbolBox(spot) is { } m ? CoordinateBlockGeometry.Union(body, m) : body;
        }
        private void Crowded(string role)
        {
            _crowded.Add(role);
            GeoSiteLog.Write("DOCUMENTATION_CROWDING_ALLOWED", $"View={_view.Id.Value}; Scale={_view.Scale}; {role}", null);
        }

        public void AppendCrowdingWarning(DocumentationService.Report report)
        {
            // No warning is added when every placement fit without the crowded fallback.
            if (_crowded.Count == 0)
                return;
            // The message is chosen for the current UI language and reports the number of distinct
            // crowded roles.
            report.Warnings.Add(MelteRio.GeoSite.Localization.UiLanguage.Current.Choose(
                $"Documentación generada a escala 1:{_view.Scale}. {_crowded.Count} colocaciones tienen espacio limitado: puede haber solapes entre textos, círculos o directrices. Revisa la distribución y, si lo necesitas, cambia la escala o ajusta las anotaciones. Se conservaron los tamaños elegidos.",
                $"Documentation generated at 1:{_view.Scale}. {_crowded.Count} placements have limited space: text, circles or leaders may overlap. Review the layout and change scale or adjust annotations if needed. Your selected sizes were preserved."));
        }

        /// <summary>Quantifies crowding; graphic separation preserves the setting-defined text size and style.</summary>
        private double CrowdingCost(Box body, IEnumerable<(Point A, Point B)> route)
        {
            // Weights are 50 per occupied box overlapping the gap-expanded body, 100 per point
            // circle within radius plus gap, and 10 per edge or leader through the body. For
            // example, one overlapped box and one edge through the body give 60.
            double cost = _occupied.Values.Count(b => body.Expand(_gap).Overlaps(b)) * 50;
            cost += _pointCircles.Count(c => DistanceToBox(c.Center, body) < c.Radius + _gap) * 100;
            cost += _edges.Count(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, body)) * 10;
            cost += _leaders.Count(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, body)) * 10;
            // Each leader leg adds 5 per occupied box it passes through and 1 per boundary edge it
            // crosses.
            foreach (var leg in route)
            {
                cost += _occupied.Values.Count(b => DocumentationLayout.SegmentHitsBox(leg.A, leg.B, b)) * 5;
                cost += _edges.Count(e => DocumentationLayout.SegmentsCross(leg.A, leg.B, e.A, e.B));
            }
            // Any corner outside the crop adds 10000, so an in-crop candidate always wins unless
            // all candidates leave the crop.
            if (_crop != null && !body.Corners.All(p => DocumentationLayout.Contains(_crop, p)))
                cost += 10000;
            return cost;
        }

        private static Box ShiftCrowded(Box b, Point d) => new Box(b.Left + d.X, b.Bottom + d.Y, b.Right + d.X, b.Top + d.Y);

        /// <summary>
        /// Shifts only this explicit bearing leader away from the segment midpoint.
        /// The setting-defined type, font, colors, arrow and text size are never reinterpreted.
        /// Other overlaps are accepted and recorded for an explicit report.
        /// </summary>
        private void PlaceCrowdedBearing(Segment segment, FamilySymbol type, PropertyLine line,
            DocumentationService.Report report, string label)
        {
            // The target is the curve midpoint at normalized parameter 0.5, projected into view
            // coordinates.
            var target = Project(segment.Curve.Evaluate(0.5, true));
            var tag = IndependentTag.Create(_doc, type.Id, _view.Id, segment.TagReference, true, TagOrientation.Horizontal,
                Unproject(target));
            // A free leader end lets the end and elbow be set explicitly below.
            tag.LeaderEndCondition = LeaderEndCondition.Free;
            // Regeneration comes first so TextBox measures the tag as Revit placed it.
            _doc.Regenerate();
            if (TextBox(tag) is not { } old)
                throw new InvalidOperationException("Revit no pudo medir la etiqueta de rumbo.");
            // Candidate bodies are the measured box translated by the head's movement, so only one
            // real tag is created and measured.
            var oldOrigin = Project(tag.TagHeadPosition);
            var candidates = new List<(Point Head, Point Elbow, Box Body, double Cost)>();
            // Seven distances, two vertical sides and two horizontal directions give 28
            // candidates; the head sits half the text width plus two offsets beside the elbow.
            foreach (double multiple in new[] { 1, 2, 4, 8, 12, 20, 32 })
            foreach (int side in new[] { 1, -1 })
            foreach (int horizontal in new[] { 1, -1 })
            {
                var elbow = target + new Point(0, _offset * multiple * side);
                var head = elbow + new Point(((old.Right - old.Left) / 2 + _offset * 2) * horizontal, 0);
                var body = ShiftCrowded(old, head - oldOrigin);
                // Multiplying cost by 1000 makes crowding dominate, with the smaller distance
                // breaking ties. For example, cost 0 at multiple 4 scores 4 and beats cost 1 at
                // multiple 1, which scores 1001.
                candidates.Add((head, elbow, body, CrowdingCost(body, new[] { (target, elbow), (elbow, head) }) * 1000 + multiple));
            }
            // Among equal scores MinBy keeps the first, so ties go to the upper side and rightward
            // head.
            var best = candidates.MinBy(c => c.Cost);
            tag.TagHeadPosition = Unproject(best.Head);
            tag.SetLeaderEnd(segment.TagReference, Unproject(target));
            tag.SetLeaderElbow(segment.TagReference, Unproject(best.Elbow));
            // Regeneration before AddOccupied records the box at its final position rather than
            // the initial one.
            _doc.Regenerate();
            Mark(tag, line);
            AddOccupied(tag);
            // Both legs are registered so later candidates pay for crossing this leader.
            _leaders.Add((tag.Id.Value, target, best.Elbow));
            _leaders.Add((tag.Id.Value, best.Elbow, best.Head));
            report.Created++;
            // The placement is always recorded as crowded, even when the chosen candidate cost is
            // zero.
            Crowded($"rumbo {label}");
        }

        /// <summary>Places a coordinate marker and moves only this leader if its annotation would overlap.</summary>
        private void PlaceCrowdedCoordinate(Segment segment, long typeId, PropertyLine line, string prefix, DocumentationService.Report report)
        {
            // Coordinates mark the segment's start point A.
            var target = Project(segment.A);
            // Every candidate is measured and only the cheapest is drawn.
            var elbow = target + new Point(0, _offset * 2);
            var head = elbow + new Point(_offset * 6, 0);
            // The initial tag uses an elbow two offsets up and a head six offsets right; it is
            // measured with its symbol included.
            var tag = NewJointCoordinate(segment, typeId, prefix, elbow, head);
            if (CoordinateTextBox(tag, true, 0) is not { } old)
                throw new InvalidOperationException("Revit no pudo medir la coordenada.");
            var candidates = new List<(Point Head, Point Elbow, double Cost)>();
            // Distances start at 2 offsets; 28 candidates are scored, each body shifted relative
            // to the initial head.
            foreach (double multiple in new[] { 2.0, 4.0, 8.0, 12.0, 20.0, 32.0, 48.0 })
            foreach (int side in new[] { 1, -1 })
            foreach (int horizontal in new[] { 1, -1 })
            {
                var candidateElbow = target + new Point(0, _offset * multiple * side);
                var candidateHead = candidateElbow + new Point(_offset * 6 * horizontal, 0);
                var body = ShiftCrowded(old, candidateHead - head);
                candidates.Add((candidateHead, candidateElbow,
                    CrowdingCost(body, new[] { (target, candidateElbow), (candidateElbow, candidateHead) }) * 1000 + multiple));
            }
            var best = candidates.MinBy(c => c.Cost);
            // The shoulder takes the elbow and the leader end takes the head position.
            tag.LeaderShoulderPosition = Unproject(best.Elbow);
            tag.LeaderEndPosition = Unproject(best.Head);
            // Move/refresh before recording their final UI body in the occupied map.
            _doc.Regenerate();
            // The prefix is applied after the move, then regenerated and read back; a mismatch
            // with the trimmed prefix throws.
            DocumentationService.SetPointPrefix(tag, prefix);
            _doc.Regenerate();
            if (CoordinateCaptionService.Prefix(tag) != prefix.Trim())
                throw new InvalidOperationException("Revit no conservó el prefijo de coordenadas.");
            Mark(tag, line);
            AddOccupied(tag);
            _leaders.Add((tag.Id.Value, target, best.Elbow));
            _leaders.Add((tag.Id.Value, best.Elbow, best.Head));
            // Placement inputs are kept per spot id, overwriting any earlier entry for the same
            // id.
            _generatedCoordinates[tag.Id.Value] = new CoordinatePlacement(segment, typeId, line, prefix);
            report.Created++;
            Crowded($"coordenada {prefix.Trim()}");
        }

        /// <summary>Places arc data away from its midpoint with a leader back to it.</summary>
        private void PlaceCrowdedArc(Arc arc, TextNoteType type, PropertyLine line, string text, DocumentationService.Report report)
        {
            // Arc data uses a fixed position, four offsets up and four right of the midpoint, with
            // no candidate scoring.
            var mid = Project(arc.Evaluate(0.5, true));
            var elbow = mid + new Point(0, _offset * 4);
            var head = elbow + new Point(_offset * 4, 0);
            var note = TextNote.Create(_doc, _view.Id, Unproject(head), text,
                new TextNoteOptions(type.Id) { HorizontalAlignment = HorizontalTextAlignment.Left });
            var leader = note.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
            leader.End = Unproject(mid);
            leader.Elbow = Unproject(elbow);
            Mark(note, line);
            _doc.Regenerate();
            // Only the note body is registered; its leader legs are not added to the leader list.
            AddOccupied(note);
            report.Created++;
            Crowded("datos del arco");
        }
    }
}
