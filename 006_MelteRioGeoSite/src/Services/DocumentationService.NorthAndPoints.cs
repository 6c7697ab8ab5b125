/*
 * Places a north symbol in a view and holds the free-space helpers used for point labels.
 * PlaceNorth measures a throwaway probe instance, builds candidate text-box centers around the
 * boundary edges and inside the crop, and commits the first candidate whose recentered text box
 * passes Free; if none does, it places the symbol at a fixed diagonal offset and reports crowding.
 * The point helpers check a label body and its leader route against the shared _occupied boxes,
 * _edges, _leaders and _pointCircles. Accepted placements are added to _occupied, so later checks
 * avoid them.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitColor = Autodesk.Revit.DB.Color;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService {
    private sealed partial class LayoutContext {
        /// <summary>
        /// When reusable is given, each candidate moves that instance instead of creating a new
        /// one, and it is marked and oriented only on the fallback path.
        /// </summary>
        public void PlaceNorth(FamilySymbol symbol, PropertyLine line, Report report, FamilyInstance? reusable = null) {
            var right = _edges.Max(e => Math.Max(e.A.X, e.B.X)); var top = _edges.Max(e => Math.Max(e.A.Y, e.B.Y));
            var candidates = new List<DocumentationLayout.Point>();
            if (_crop is not null) {
                // The probe measures the symbol's text size at the top-right edge corner. The
                // RollBack after this block discards the sample.
                using var probe = new SubTransaction(_doc); probe.Start();
                var sample = _doc.Create.NewFamilyInstance(Unproject(new DocumentationLayout.Point(right, top), 0), symbol, _view); _doc.Regenerate();
                if (TextBox(sample) is { } sampleBox) {
                    GeoSiteLog.Write("NORTH_LAYOUT_MEASURED", JsonSerializer.Serialize(new { viewId = _view.Id.Value, text = sampleBox, crop = _crop }));
                    // Half extents include _gap, so each candidate center keeps the text that far
                    // from the edge lines. For example, a text box 10 wide with a gap of 1 gives
                    // hw = 6.
                    var hw = (sampleBox.Right - sampleBox.Left) / 2 + _gap; var hh = (sampleBox.Top - sampleBox.Bottom) / 2 + _gap;
                    var cropLeft = _edges.Min(e => Math.Min(e.A.X, e.B.X)); var cropBottom = _edges.Min(e => Math.Min(e.A.Y, e.B.Y));
                    // Five rings are built at 1, 2, 4, 6 and 10 times _offset: to the right of the
                    // top, above the top, left of the crop edge, right of the bottom, and below
                    // the bottom.
                    foreach (var level in new[] { 1d, 2, 4, 6, 10 }) { var c = _offset * level;
                        candidates.AddRange(new DocumentationLayout.Point[] { new(right + hw + c, top - hh), new(right - hw, top + hh + c),
                            new(cropLeft - hw - c, top - hh), new(right + hw + c, cropBottom + hh), new(right - hw, cropBottom - hh - c) });
                    }
                    // This is the range of centers that keeps the whole text inside the crop
                    // bounds. If the crop is narrower or shorter than the text, the range is empty
                    // and no inside candidates are added.
                    var aLeft = _crop.Min(p => p.X) + hw; var aRight = _crop.Max(p => p.X) - hw; var aBottom = _crop.Min(p => p.Y) + hh; var aTop = _crop.Max(p => p.Y) - hh;
                    if (aLeft < aRight && aBottom < aTop) {
                        candidates.AddRange(new DocumentationLayout.Point[] {
                            new(aRight, aTop), new(aLeft, aTop), new(aRight, aBottom), new(aLeft, aBottom)
                        });
                        // Seven eighth-steps per side give 28 perimeter points, followed by a 7×7
                        // interior grid of 49 points.
                        for (var i = 1; i < 8; i++) {
                            var f = i / 8d;
                            candidates.AddRange(new DocumentationLayout.Point[] {
                                new(aRight, aBottom + (aTop - aBottom) * f), new(aLeft, aBottom + (aTop - aBottom) * f),
                                new(aLeft + (aRight - aLeft) * f, aTop), new(aLeft + (aRight - aLeft) * f, aBottom)
                            });
                        }
                        for (var i = 1; i < 8; i++)
                            for (var j = 1; j < 8; j++) candidates.Add(new(aLeft + (aRight - aLeft) * j / 8d,
                                aBottom + (aTop - aBottom) * i / 8d));
                    }
                }
                probe.RollBack();
            }
            // These diagonal points above and below the top-right corner are always appended, even
            // when there is no crop or the probe could not be measured.
            candidates.AddRange(new[] { 2, 3, 4, 6, 8, 12, 16, 24 }.SelectMany(level => new[] { 1, -1 }.Select(side => new DocumentationLayout.Point(right + _offset * level, top + side * _offset * level))));
            foreach (var point in candidates.Distinct()) {
                using (var transaction = new SubTransaction(_doc)) {
                    transaction.Start();
                    // Each candidate is the target center of the text box. The instance is created
                    // or moved there first and then shifted by the difference between the target
                    // and the measured text center.
                    var outside = Unproject(point, 0); var instance = reusable ?? _doc.Create.NewFamilyInstance(outside, symbol, _view);
                    if (reusable is null) { Mark(instance, line); OrientNorth(_doc, instance); }
                    // A candidate whose text box cannot be measured is skipped. Its subtransaction
                    // rolls back whatever was created.
                    _doc.Regenerate(); if (TextBox(instance) is not { } actual) { transaction.RollBack(); continue; }
                    ElementTransformUtils.MoveElement(_doc, instance.Id, outside - Unproject(new(
                        (actual.Left + actual.Right) / 2, (actual.Bottom + actual.Top) / 2), 0));
                    _doc.Regenerate();
                    // Only a recentered box that passes Free is committed and recorded in
                    // _occupied. Otherwise the rollback undoes both the creation and the move.
                    if (TextBox(instance) is { } final && Free(final)) {
                        NorthSymbolTracking.Track(instance, line);
                        transaction.Commit(); _occupied[instance.Id.Value] = final; report.Created++;
                        GeoSiteLog.Write("NORTH_LAYOUT_ACCEPTED", JsonSerializer.Serialize(new { viewId = _view.Id.Value, elementId = instance.Id.Value, text = final }));
                        return;
                    }
                    transaction.RollBack();
                }
            }
            // In the fallback, the symbol goes at 8 × _offset diagonally without any free check,
            // but it is still added to occupied space so later labels avoid it.
            Crowded("símbolo de norte");
            var reserve = reusable ?? _doc.Create.NewFamilyInstance(
                Unproject(new(right + _offset * 8, top + _offset * 8), 0), symbol, _view);
            Mark(reserve, line); OrientNorth(_doc, reserve);
            NorthSymbolTracking.Track(reserve, line); _doc.Regenerate();
            AddOccupied(reserve); report.Created++;
        }

        /// <summary>
        /// A breadth-first flood fill starts from the circles within radius + _gap of the anchor
        /// and then adds every circle that comes within _gap of a cluster member. Results are
        /// cached per anchor.
        /// </summary>
        private HashSet<int> PointExitCluster(DocumentationLayout.Point anchor) {
            if (_pointExitClusters.TryGetValue(anchor, out var cached)) return cached;
            var cluster = new HashSet<int>(); var queue = new Queue<int>();
            for (var i = 0; i < _pointCircles.Count; i++)
                if ((_pointCircles[i].Center - anchor).Length < _pointCircles[i].Radius + _gap) {
                    cluster.Add(i); queue.Enqueue(i);
                }
            while (queue.Count > 0) {
                var current = _pointCircles[queue.Dequeue()];
                for (var i = 0; i < _pointCircles.Count; i++) if (!cluster.Contains(i)) {
                    var other = _pointCircles[i];
                    if ((other.Center - current.Center).Length < current.Radius + other.Radius + _gap) {
                        cluster.Add(i); queue.Enqueue(i);
                    }
                }
            }
            _pointExitClusters[anchor] = cluster; return cluster;
        }
        /// <summary>
        /// Converts a paper size to model units by multiplying by the view scale. For example, 0.25
        /// mm at a scale of 100 becomes 25 mm in the model.
        /// </summary>
        private double PointPaper(double mm) => UnitUtils.ConvertToInternalUnits(mm * _view.Scale, UnitTypeId.Millimeters);

        private static double DistanceToBox(DocumentationLayout.Point p, DocumentationLayout.Box b) {
            // Clamping gives the box point nearest to p, so the distance is 0 when p lies inside
            // the box.
            var nearest = new DocumentationLayout.Point(Math.Clamp(p.X, b.Left, b.Right), Math.Clamp(p.Y, b.Bottom, b.Top));
            return (p - nearest).Length;
        }

        private bool PointBodyFree(DocumentationLayout.Box box) {
            var gap = PointPaper(.25); var padded = box.Expand(gap);
            // The unpadded corners must lie inside the crop polygon. The padded box is then tested
            // against occupied boxes, edges and leaders.
            if (_crop is not null && !box.Corners.All(p => DocumentationLayout.Contains(_crop, p))) return false;
            if (_occupied.Values.Any(padded.Overlaps)) return false;
            if (_edges.Any(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, padded))) return false;
            if (_leaders.Any(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, padded))) return false;
            return !_pointCircles.Any(c => DistanceToBox(c.Center, box) < c.Radius + gap);
        }

        private bool PointPathFree(DocumentationLayout.Point anchor, IReadOnlyList<DocumentationLayout.Point> route, DocumentationLayout.Box text) {
            var gap = PointPaper(.2);
            foreach (var leg in route.Zip(route.Skip(1))) {
                if (_occupied.Values.Any(b => DocumentationLayout.SegmentHitsBox(leg.First, leg.Second, b.Expand(gap)))) return false;
                if (DocumentationLayout.SegmentHitsBox(leg.First, leg.Second, text)) return false;
                // Edges that start or end at the anchor are ignored, because the leader
                // necessarily begins on them.
                if (_edges.Where(e => (e.A - anchor).Length > 1e-5 && (e.B - anchor).Length > 1e-5)
                    .Concat(_leaders.Select(l => (l.A, l.B))).Any(e => DocumentationLayout.SegmentsCross(leg.First, leg.Second, e.A, e.B)))
                    return false;
                // Circles in the anchor's own cluster are skipped, so a leader can leave its point
                // through circles that overlap it.
                var ownCluster = PointExitCluster(anchor);
                foreach (var (center, radius) in _pointCircles.Where((_, index) => !ownCluster.Contains(index))) {
                    var delta = leg.Second - leg.First;
                    var lengthSquared = delta.X * delta.X + delta.Y * delta.Y;
                    // The circle center is projected onto the leg and the result clamped to the
                    // segment. A zero-length leg measures from its start point.
                    var fraction = lengthSquared < 1e-16 ? 0 : Math.Clamp(((center.X - leg.First.X) * delta.X + (center.Y - leg.First.Y) * delta.Y) / lengthSquared, 0, 1);
                    if ((center - (leg.First + delta * fraction)).Length < radius + gap) return false;
                }
            }
            return true;
        }
        private GraphicsStyle PointStyle() {
            var lines = _doc.Settings.Categories[BuiltInCategory.OST_Lines];
            // Reuses the Lines subcategory named PointCircleLineStyle, or creates it as a black,
            // weight-1 solid line style.
            var style = lines.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == PointCircleLineStyle);
            if (style is null) {
                style = _doc.Settings.Categories.NewSubcategory(lines, PointCircleLineStyle);
                style.LineColor = new RevitColor(0, 0, 0);
                style.SetLineWeight(1, GraphicsStyleType.Projection); style.SetLinePatternId(LinePatternElement.GetSolidPatternId(), GraphicsStyleType.Projection);
            }
            return style.GetGraphicsStyle(GraphicsStyleType.Projection);
        }
    }
}
