using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;
using Box = MelteRio.GeoSite.Services.DocumentationLayout.Box;
using Point = MelteRio.GeoSite.Services.DocumentationLayout.Point;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// The layout's bookkeeping: what is occupied, whether a box or a leader is free, how a coordinate is measured,
/// and the placement passes for point names, areas and bearings that the generation calls.
/// </summary>
public static partial class DocumentationService
{
    private sealed partial record Segment
    {
        public double Length => Curve.Length;
        /// <summary>Direction of the segment in the plan, in radians from the X axis.</summary>
        public double Angle => Math.Atan2(Z.Y - A.Y, Z.X - A.X);
    }

    private static Point RotateVector(Point p, double angle) =>
        new(p.X * Math.Cos(angle) - p.Y * Math.Sin(angle), p.X * Math.Sin(angle) + p.Y * Math.Cos(angle));

    private static bool Near(XYZ a, XYZ b, double tolerance) => a.DistanceTo(b) < tolerance;

    /// <summary>The source points at this vertex in the session's project (see the overload).</summary>
    private static string PointName(List<SurveyPoint> sourcePoints, XYZ anchor) =>
        PointName(GeoSiteSession.Document ?? throw new InvalidOperationException("Abre un proyecto de Revit antes de documentar."), sourcePoints, anchor);

    /// <summary>The source points at this vertex (same shared coordinates within 0.1 mm), joined and followed by " - ".</summary>
    private static string PointName(Document doc, List<SurveyPoint> sourcePoints, XYZ anchor)
    {
        var position = doc.ActiveProjectLocation.GetProjectPosition(anchor);
        double easting = UnitUtils.ConvertFromInternalUnits(position.EastWest, UnitTypeId.Meters);
        double northing = UnitUtils.ConvertFromInternalUnits(position.NorthSouth, UnitTypeId.Meters);
        var identifiers = sourcePoints
            .Where(p => Math.Abs(p.EastingMeters - easting) < .0001 && Math.Abs(p.NorthingMeters - northing) < .0001)
            .Select(p => p.DisplayId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (identifiers.Count == 0)
            throw new InvalidOperationException("No se pudo contrastar el número del punto con el derrotero.");
        return string.Join(" / ", identifiers) + " - ";
    }

    /// <summary>An area note GeoSite wrote: generated, with a surface in m².</summary>
    private static bool GeneratedArea(Document doc, TextNote note) => DocumentationAssets.Generated(note) && note.Text.Contains("m²");

    /// <summary>Writes or refreshes each boundary's area inside it; arcs get their data when no joint layout placed it.</summary>
    private static void TryPlaceArea(Document doc, List<PropertyLine> lines, HashSet<long> usedAreas, LayoutContext layout,
        Dictionary<long, List<Segment>> allSegments, GeoSiteRequest request, Report report, int searchVariant)
    {
        var view = layout.View;
        var existingAreas = new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .Where(n => GeneratedArea(doc, n) && !layout.IsManual(n.Id.Value)).ToList();
        foreach (PropertyLine line in lines)
        {
            PlaceOrRefreshArea(doc, layout, line, allSegments[line.Id.Value], existingAreas, usedAreas, request.AreaTypeId, report);
            if (searchVariant is < 4 or > 7)
                foreach (var segment in allSegments[line.Id.Value].Where(s => s.Curve is Arc))
                    layout.PlaceArcLabel(segment, line, new ElementId(request.AreaTypeId), report);
        }
    }

    /// <summary>Refreshes the unused area note inside the boundary nearest its centroid, or writes a new one.</summary>
    private static void PlaceOrRefreshArea(Document doc, LayoutContext layout, PropertyLine line, List<Segment> segments,
        List<TextNote> existingAreas, HashSet<long> usedAreas, long areaTypeId, Report report)
    {
        var polygon = segments.SelectMany(s => Samples(s.Curve).SkipLast(1)).Select(layout.Project).ToList();
        var oldNote = existingAreas
            .Where(n => !usedAreas.Contains(n.Id.Value) && DocumentationLayout.Contains(polygon, layout.Project(n.Coord)))
            .OrderBy(n => (layout.Project(n.Coord) - DocumentationLayout.Centroid(polygon)).Length)
            .FirstOrDefault();
        string areaText = FormatArea(UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(line), UnitTypeId.SquareMeters));
        if (oldNote is not null)
        {
            usedAreas.Add(oldNote.Id.Value);
            layout.RemoveOccupied(oldNote.Id.Value);
            oldNote.Text = areaText;
            doc.Regenerate();
            layout.PlaceAreaNote(oldNote, polygon, line);
            layout.AddOccupied(oldNote);
            report.AreasUpdated++;
        }
        else layout.CreateArea(line, polygon, areaText, new ElementId(areaTypeId), report);
    }

    /// <summary>Places the bearing of every straight segment that no tag of the bearing type already shows.</summary>
    private static void TryPlaceHoneycombBearingDimensions(Document doc, View view, List<PropertyLine> lines,
        Dictionary<long, List<Segment>> allSegments, GeoSiteRequest request, Report report)
    {
        if (!request.IncludeBearingAnnotations) return;
        var bearing = GetType<FamilySymbol>(doc, request.BearingTypeId, "rumbo");
        var layout = new LayoutContext(doc, view, allSegments.Values.SelectMany(s => s).ToList(), request.AnnotationOffsetMillimeters);
        var tags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => t.GetTypeId() == bearing.Id).ToList();
        foreach (var line in lines)
            foreach (var segment in allSegments[line.Id.Value].Where(s => s.Curve is not Arc && s.TagReference is not null))
            {
                if (tags.Any(t => IsTagOnSegment(t, segment, doc))) { report.Reused++; continue; }
                layout.PlaceBearing(segment, bearing, line, report, "");
            }
    }

    private static FamilySymbol ResolveSymbol(Document doc, string category, string family, string symbol, string fallbackFamily) =>
        ResolveOptionalSymbol(doc, category, family, symbol, fallbackFamily)
        ?? throw new InvalidOperationException($"Carga la familia {(string.IsNullOrWhiteSpace(family) ? fallbackFamily : family)} en el proyecto.");

    private static FamilySymbol? ResolveOptionalSymbol(Document doc, string category, string family, string symbol, string fallbackFamily)
    {
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => string.IsNullOrWhiteSpace(category) || s.Category?.Name == category).ToList();
        string name = string.IsNullOrWhiteSpace(family) ? fallbackFamily : family;
        return symbols.FirstOrDefault(s => s.FamilyName == name && (string.IsNullOrWhiteSpace(symbol) || s.Name == symbol))
            ?? symbols.FirstOrDefault(s => s.FamilyName == fallbackFamily);
    }

    private sealed partial class LayoutContext
    {
        private sealed partial record CoordinateCacheKey(long Element, long Type, int Scale, int North, string Prefix,
            (double, double, double) Origin, (double, double, double) Text);

        public View View => _view;

        public LayoutContext(Document doc, View view, List<PropertyLine> lines)
            : this(doc, view, lines.SelectMany(l => ReadSegments(l, view)).ToList(), 3) { }

        public void AddOccupied(Element element)
        {
            if (TextBox(element) is { } box) _occupied[element.Id.Value] = box;
        }

        public void RemoveOccupied(long id)
        {
            _occupied.Remove(id);
            _occupied.Remove(-id);
            _leaders.RemoveAll(l => l.Id == id);
        }

        /// <summary>An annotation in the view that GeoSite did not generate.</summary>
        public bool IsManual(long id) => _doc.GetElement(new ElementId(id)) is { } element && GeneratedBoundary(element) is null;

        /// <summary>
        /// A body is free when, with the layout gap around it, it stays inside the crop and meets no occupied body
        /// (other than the one being moved), boundary edge, leader or point circle.
        /// </summary>
        private bool Free(Box box, long ignore = 0)
        {
            var padded = box.Expand(_gap);
            if (_crop is not null && !box.Corners.All(p => DocumentationLayout.Contains(_crop, p))) return false;
            if (_occupied.Any(o => Math.Abs(o.Key) != ignore && padded.Overlaps(o.Value))) return false;
            if (_edges.Any(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, padded))) return false;
            if (_leaders.Any(l => l.Id != ignore && DocumentationLayout.SegmentHitsBox(l.A, l.B, padded))) return false;
            return !_pointCircles.Any(c => DistanceToBox(c.Center, box) < c.Radius + _gap);
        }

        /// <summary>
        /// A leader from the anchor through the elbow to the end is free when no leg enters an occupied body or
        /// a point circle, or crosses a boundary edge away from the anchor, or another leader.
        /// </summary>
        private bool LeaderFree(Point anchor, Point elbow, Point end)
        {
            foreach (var (from, to) in new[] { (anchor, elbow), (elbow, end) })
            {
                if ((to - from).Length < 1e-9) continue;
                if (_occupied.Values.Any(b => DocumentationLayout.SegmentHitsBox(from, to, b.Expand(_gap * .5)))) return false;
                if (_edges.Where(e => (e.A - anchor).Length > 1e-5 && (e.B - anchor).Length > 1e-5)
                    .Concat(_leaders.Select(l => (l.A, l.B))).Any(e => DocumentationLayout.SegmentsCross(from, to, e.A, e.B)))
                    return false;
                foreach (var (center, radius) in _pointCircles.Where(c => (c.Center - anchor).Length > c.Radius))
                {
                    var delta = to - from;
                    var fraction = Math.Clamp(((center.X - from.X) * delta.X + (center.Y - from.Y) * delta.Y) / (delta.X * delta.X + delta.Y * delta.Y), 0, 1);
                    if ((center - (from + delta * fraction)).Length < radius) return false;
                }
            }
            return true;
        }

        /// <summary>The arrowhead of a coordinate: from the vertex toward the leader's next point, as long as the
        /// type's arrow (on paper, at the view scale) unless a length is given, and a third of that wide each side.</summary>
        private Box ArrowBox(long coordinateType, Point vertex, Point toward, double? length = null)
        {
            double size = length ?? ArrowLength(coordinateType);
            var direction = toward - vertex;
            if (direction.Length < 1e-9 || size <= 0) return new Box(vertex.X, vertex.Y, vertex.X, vertex.Y);
            var u = direction * (1 / direction.Length);
            var n = new Point(-u.Y, u.X) * (size / 3);
            var tail = vertex + u * size;
            var corners = new[] { vertex, tail + n, tail - n };
            return new Box(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
        }

        private double ArrowLength(long coordinateType)
        {
            var marker = _doc.GetElement(new ElementId(coordinateType))?.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD)?.AsElementId();
            return (marker is null ? 0 : _doc.GetElement(marker)?.get_Parameter(BuiltInParameter.ARROW_SIZE)?.AsDouble() ?? 0) * _view.Scale;
        }

        /// <summary>An arrowhead is free when it meets no occupied body and no leader that does not start at its vertex.</summary>
        private bool ArrowFree(Box arrow, Point vertex) =>
            !_occupied.Values.Any(arrow.Overlaps) &&
            !_leaders.Any(l => (l.A - vertex).Length > 1e-6 && (l.B - vertex).Length > 1e-6 && DocumentationLayout.SegmentHitsBox(l.A, l.B, arrow));

        /// <summary>The coordinate's text is clear when no boundary edge and no other leader runs through it.</summary>
        private bool CoordinateContentClear(SpotDimension spot) =>
            CoordinateTextBox(spot) is { } text &&
            !_edges.Any(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, text)) &&
            !_leaders.Any(l => l.Id != spot.Id.Value && DocumentationLayout.SegmentHitsBox(l.A, l.B, text));

        /// <summary>Everything the measured text of a coordinate depends on.</summary>
        private CoordinateCacheKey CoordinateState(SpotDimension spot)
        {
            static (double, double, double) P(XYZ p) => (Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));
            var shared = _doc.ActiveProjectLocation.GetProjectPosition(spot.Origin);
            return new CoordinateCacheKey(spot.Id.Value, spot.GetTypeId().Value, _view.Scale,
                _view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH).AsInteger(), CoordinateCaptionService.Prefix(spot),
                P(spot.Origin), P(spot.TextPosition))
            {
                End = spot.HasLeader ? P(spot.LeaderEndPosition) : null,
                Shoulder = spot.HasLeader && spot.LeaderHasShoulder ? P(spot.LeaderShoulderPosition) : null,
                Shared = (Math.Round(shared.EastWest, 9), Math.Round(shared.NorthSouth, 9), Math.Round(shared.Elevation, 9), Math.Round(shared.Angle, 12)),
                Style = _doc.GetElement(spot.GetTypeId())?.Name ?? ""
            };
        }

        /// <summary>
        /// Measures a coordinate's text without its leader (the change is undone); with the symbol, the symbol's
        /// body joins it. A fit pass lets the native block move its text next to the symbol, then measures again.
        /// </summary>
        private Box? CoordinateTextBoxUncached(SpotDimension spot, bool includeSymbol = false, int fit = 0)
        {
            Box? text;
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                var position = spot.TextPosition;
                spot.HasLeader = false;
                spot.TextPosition = position;
                _doc.Regenerate();
                text = spot.get_BoundingBox(_view) is { } raw ? ProjectWorldBox(WorldBox(raw)) : null;
                sub.RollBack();
            }
            if (text is not { } body || !includeSymbol) return text;
            if (CoordinateSymbolBox(spot) is not { } mark) return body;
            if (fit > 0 && spot.HasLeader)
            {
                var end = Project(spot.LeaderEndPosition);
                double side = Math.Sign((end - Project(spot.LeaderShoulderPosition)).X);
                if (CoordinateCaptionService.FitNativeBlock(spot, _view, body, mark, end, side == 0 ? 1 : side))
                    return CoordinateTextBoxUncached(spot, true, fit - 1);
            }
            return CoordinateBlockGeometry.Union(body, mark);
        }

        /// <summary>The coordinate's symbol: its routed glyph, or else the symbol drawn at its leader's end.</summary>
        private Box? CoordinateSymbolBox(SpotDimension spot) =>
            RoutedCoordinateService.Glyph(spot) is { } glyph ? TextBox(glyph)
            : spot.HasLeader ? CoordinateSymbolGeometry.At(spot, Project(spot.LeaderEndPosition), _view.Scale) : null;

        /// <summary>Names every vertex once (circle and text), then, when asked, the bearing of each straight segment.</summary>
        public bool PlacePointNames(List<(PropertyLine line, Segment segment, string name)> candidates, TextNoteType type,
            GeoSiteRequest request, Report report, int searchVariant, FamilySymbol? bearing, bool includeBearings)
        {
            var named = new List<XYZ>();
            foreach (var (line, segment, name) in candidates)
            {
                if (named.Any(p => p.IsAlmostEqualTo(segment.A))) continue;
                named.Add(segment.A);
                PlacePointName(segment.A, name[..^3], type, line, report, request.PointCircleDiameterMillimeters);
            }
            if (includeBearings && bearing is not null)
                foreach (var (line, segment, name) in candidates.Where(c => c.segment.Curve is not Arc && c.segment.TagReference is not null))
                    PlaceBearing(segment, bearing, line, report, name[..^3]);
            return true;
        }
    }
}
