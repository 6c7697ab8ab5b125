/*
 * Lays out annotations in a Revit view by working in a 2D frame made from the view's origin, right
 * and up directions. The constructor stores that frame and the paper-to-model scaled offset and
 * gap, along with sampled segment edges and an optional crop polygon, and it can record existing
 * annotations as occupied. PlacePointName tries label positions until Free accepts one, then draws
 * a circle. TextBox and CalloutTextBox measure an element by editing it inside a SubTransaction
 * that is always rolled back. Like the other model edits here, these need a transaction already
 * open on the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Box = MelteRio.GeoSite.Services.DocumentationLayout.Box;
using Point = MelteRio.GeoSite.Services.DocumentationLayout.Point;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
        /// <summary>
        /// Places a label near the anchor, then draws a small circle of diameterMm (paper
        /// millimetres) around it. Candidates go outward over 12 distance multipliers, and for each
        /// the 8 directions are tried axes first, then diagonals; the first free box wins. It
        /// throws if no candidate fits.
        /// </summary>
        public void PlacePointName(XYZ anchor, string label, TextNoteType selected, PropertyLine line, Report report, double diameterMm)
        {
            // Paper text height comes from the selected type's size and the view scale; the value
            // is reused for the derived type's name and size.
            double paperMm = PointAnnotationSizing.TextMillimeters(UnitUtils.ConvertFromInternalUnits(selected.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), UnitTypeId.Millimeters), _view.Scale);
            // The negated comparisons also reject NaN, which would pass a plain range test.
            if (!double.IsFinite(diameterMm) || !(diameterMm >= 0.2) || !(diameterMm <= 10.0)) throw new InvalidOperationException("El diámetro debe estar entre 0.2 y 10 mm en papel.");
            double paperDiameterMm = diameterMm;
            // The name includes source type, scale and rounded size, so a later call with the same
            // inputs reuses the type instead of duplicating it again.
            string name = $"3DS_POINT_{selected.Id.Value}_{_view.Scale}_{paperMm.ToString("0.000", CultureInfo.InvariantCulture)}";
            TextNoteType derived = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t => t.Name == name)
                                   ?? (TextNoteType)selected.Duplicate(name);
            // The size is written even on a reused type, which keeps it equal to the computed
            // paperMm.
            derived.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(UnitUtils.ConvertToInternalUnits(paperMm, UnitTypeId.Millimeters));
            double radius = UnitUtils.ConvertToInternalUnits(paperDiameterMm / 2, UnitTypeId.Millimeters) * _view.Scale;
            // Base spacing is text height plus circle radius plus 0.6 mm on paper. Example: 2.5 mm
            // text, 2 mm diameter, scale 500 gives 4.1 mm, i.e. 2050 mm in the model before the
            // multiplier.
            double distance = UnitUtils.ConvertToInternalUnits(paperMm + paperDiameterMm / 2 + 0.6, UnitTypeId.Millimeters) * _view.Scale;
            var anchorPoint = Project(anchor);
            bool placed = false;
            foreach (var candidate in new[] { 1.0, 1.6, 2.5, 4.0, 6.0, 10.0, 14.0, 20.0, 28.0, 40.0, 56.0, 72.0 })
            {
                foreach (var direction in new[] { new Point(0, 1), new Point(1, 0), new Point(-1, 0), new Point(0, -1), new Point(1, 1), new Point(-1, 1), new Point(1, -1), new Point(-1, -1) })
                {
                    // Each attempt is its own subtransaction, so a rejected note is rolled back
                    // and leaves nothing behind.
                    using var sub = new SubTransaction(_doc);
                    sub.Start();
                    var text = TextNote.Create(_doc, _view.Id, Unproject(anchorPoint + direction * (distance * candidate)), label,
                        new TextNoteOptions(derived.Id) { HorizontalAlignment = HorizontalTextAlignment.Center, Rotation = 0.0 });
                    // Regenerating first lets TextBox measure the note's real extents.
                    _doc.Regenerate();
                    if (TextBox(text) is { } bounds && Free(bounds, 0))
                    {
                        Mark(text, line);
                        sub.Commit();
                        // The accepted note becomes occupied only after commit, so later
                        // placements avoid it.
                        AddOccupied(text);
                        report.Created++;
                        placed = true;
                        break;
                    }
                    sub.RollBack();
                }
                if (placed) break;
            }
            if (!placed) throw new InvalidOperationException($"No hay espacio legible para el punto «{label}». Prueba otra escala o un tipo de texto menor.");
            var pv = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // The circle line style is looked up by name under Lines and created once with black,
            // weight 1 and solid pattern if missing.
            var circleCategory = pv.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == PointCircleLineStyle);
            if (circleCategory is null)
            {
                circleCategory = _doc.Settings.Categories.NewSubcategory(pv, PointCircleLineStyle);
                circleCategory.LineColor = new Color(0, 0, 0);
                circleCategory.SetLineWeight(1, GraphicsStyleType.Projection);
                circleCategory.SetLinePatternId(LinePatternElement.GetSolidPatternId(), GraphicsStyleType.Projection);
            }
            // The circle is drawn as two semicircles in the view plane; both count as created, but
            // the circle is recorded once.
            for (int half = 0; half < 2; half++)
            {
                Arc arc = Arc.Create(Unproject(anchorPoint), radius, half * Math.PI, (half + 1) * Math.PI, _right, _up);
                var curve = _doc.Create.NewDetailCurve(_view, arc);
                curve.LineStyle = circleCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
                Mark(curve, line);
                report.Created++;
                if (half == 0) _pointCircles.Add((anchorPoint, radius));
            }
        }

        /// <summary>
        /// Convenience constructor that always records the view's existing annotations as occupied.
        /// </summary>
        public LayoutContext(Document doc, View view, List<Segment> segments, double offsetMm, bool preferOutside = false)
            : this(doc, view, segments, offsetMm, preferOutside, true) { }

        /// <summary>
        /// Distances are given in paper millimetres and multiplied by the view scale, so the layout
        /// keeps the same look on paper at any scale.
        /// </summary>
        public LayoutContext(Document doc, View view, List<Segment> segments, double offsetMm, bool preferOutside, bool captureOccupied)
        {
            _doc = doc; _view = view;
            _right = view.RightDirection; _up = view.UpDirection; _origin = view.Origin;
            _segments = segments;
            _preferOutside = preferOutside;
            _offset = UnitUtils.ConvertToInternalUnits(offsetMm, UnitTypeId.Millimeters) * view.Scale;
            _gap = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters) * view.Scale;
            // Each segment curve becomes a projected polyline; pairing each sample with the next
            // gives the edge list.
            _edges = segments
                .SelectMany(s => Samples(s.Curve).Zip(Samples(s.Curve).Skip(1), (a, b) => (Project(a), Project(b))))
                .ToList();
            if (view.CropBoxActive)
            {
                var loops = view.GetCropRegionShapeManager().GetCropShape();
                // A crop polygon is kept only for a single-loop crop; its vertices are the start
                // points of the loop's curves.
                if (loops.Count == 1)
                    _crop = loops[0].Select(c => Project(c.GetEndPoint(0))).ToList();
            }

            // When capture is off, nothing is registered as occupied here.
            if (!captureOccupied) return;
            foreach (Element element in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                // Elements for which RoutedCoordinateService.IsPart is true are skipped; text
                // notes, tags, spot dimensions and family instances of one fixed category become
                // occupied.
                if (RoutedCoordinateService.IsPart(element)) continue;
                if (element is TextNote or IndependentTag or SpotDimension or FamilyInstance { Category.Id.Value: -2000150 })
                    AddOccupied(element);
            }
        }

        /// <summary>
        /// Checks whether the north symbol's box is free. Before checking, it registers as occupied
        /// the annotations whose view box overlaps the symbol's box widened by the 1 mm paper gap.
        /// </summary>
        public bool NorthIsClearNearby(FamilyInstance north)
        {
            if (TextBox(north) is not { } box) return false;
            var near = box.Expand(_gap);
            foreach (Element element in new FilteredElementCollector(_doc, _view.Id).WhereElementIsNotElementType())
            {
                if (element.Id == north.Id || RoutedCoordinateService.IsPart(element)) continue;
                if (element is not TextNote and not IndependentTag and not SpotDimension and not FamilyInstance { Category.Id.Value: -2000150 })
                    continue;
                // Routed spot dimensions, and elements with no bounding box, are registered
                // regardless of overlap.
                bool routed = element is SpotDimension dim && RoutedCoordinateService.Path(dim) is not null;
                var outline = element.get_BoundingBox(_view);
                if (!routed && outline is not null && !ProjectWorldBox(WorldBox(outline)).Overlaps(near))
                    continue;
                AddOccupied(element);
            }
            // Passes the symbol's own id here, where label placement passes 0.
            return Free(box, north.Id.Value);
        }

        /// <summary>
        /// Gives a point's coordinates along the view's right and up axes, measured from the view
        /// origin; depth along the view direction is dropped.
        /// </summary>
        public Point Project(XYZ p)
        {
            var v = p - _origin;
            return new(v.DotProduct(_right), v.DotProduct(_up));
        }

        /// <summary>
        /// Inverse of Project; depth offsets the point along the view direction.
        /// </summary>
        XYZ Unproject(Point p, double depth = 0) => _origin + _right * p.X + _up * p.Y + _view.ViewDirection * depth;

        /// <summary>
        /// Transforms all 8 corners of a possibly rotated bounding box and keeps only the world X/Y
        /// extents.
        /// </summary>
        static Box WorldBox(BoundingBoxXYZ bounds)
        {
            var points = new List<XYZ>();
            foreach (double x in new[] { bounds.Min.X, bounds.Max.X })
            foreach (double y in new[] { bounds.Min.Y, bounds.Max.Y })
            foreach (double z in new[] { bounds.Min.Z, bounds.Max.Z })
                points.Add(bounds.Transform.OfPoint(new XYZ(x, y, z)));
            return new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        }

        /// <summary>
        /// Projects the 4 corners of a world X/Y box, placed at the view origin's height, and
        /// returns their extents in view coordinates. For a rotated view this box encloses the
        /// rotated rectangle, so it can be larger.
        /// </summary>
        Box ProjectWorldBox(Box bounds)
        {
            var points = new[] { bounds.Left, bounds.Right }
                .SelectMany(x => new[] { bounds.Bottom, bounds.Top }, (x, y) => Project(new XYZ(x, y, _origin.Z)))
                .ToList();
            return new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        }

        /// <summary>
        /// Returns an element's extents in view coordinates without its leaders, or null if Revit
        /// gives no bounding box. All edits are undone in the finally block.
        /// </summary>
        Box? TextBox(Element element)
        {
            if (element is SpotDimension { SpotDimensionType.StyleType: DimensionStyleType.SpotCoordinate } text)
                return CoordinateTextBox(text, true, 0);
            if (element is IndependentTag { HasLeader: true } tag)
                return CalloutTextBox(tag);

            using var sub = new SubTransaction(_doc);
            sub.Start();
            bool changed = false;
            try
            {
                var textNote = element as TextNote;
                Point? textOrigin = textNote is null ? null : Project(textNote.Coord);
                // Records the note's angle in the view frame before any orientation change.
                double textAngle = textNote is null ? 0 : Math.Atan2(textNote.BaseDirection.DotProduct(_up), textNote.BaseDirection.DotProduct(_right));
                // For a plan view whose PLAN_VIEW_NORTH parameter is 1 and whose right direction
                // is not aligned with world X, the parameter is set to 0 for measuring.
                if (textOrigin is not null && _view is ViewPlan && _view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH)?.AsInteger() == 1 && Math.Abs(_right.Y) > 1e-8)
                {
                    _view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH).Set(0);
                    changed = true;
                    _doc.Regenerate();
                }
                if (changed && element is TextNote measured)
                {
                    // After the switch the note is rotated back by the difference, so it is
                    // measured at the angle it has in the view.
                    double rotation = textAngle - Math.Atan2(measured.BaseDirection.Y, measured.BaseDirection.X);
                    if (Math.Abs(rotation) > 1e-10)
                        ElementTransformUtils.RotateElement(_doc, measured.Id, Line.CreateUnbound(measured.Coord, XYZ.BasisZ), rotation);
                    _doc.Regenerate();
                }

                XYZ? anchor = textNote is null ? null : textNote.Coord;
                // Leaders are removed so only the text body is measured; a spot dimension's text
                // position is saved and restored because removing its leader can move the text.
                if (element is IndependentTag callout && callout.HasLeader) callout.HasLeader = false;
                if (element is TextNote note) note.RemoveLeaders();
                if (element is SpotDimension dim && dim.HasLeader)
                {
                    var position = dim.TextPosition;
                    dim.HasLeader = false;
                    dim.TextPosition = position;
                }
                _doc.Regenerate();
                var raw = element.get_BoundingBox(_view);
                if (raw is null) return null;

                // In the switched orientation, the world extents around the note's anchor are
                // added to the anchor's projected position to give view-frame extents.
                if (changed && textOrigin is not null && anchor is not null)
                {
                    var origin = textOrigin.Value;
                    var measuredAnchor = anchor;
                    var rawBounds = WorldBox(raw);
                    return new Box(
                        origin.X + rawBounds.Left - measuredAnchor.X,
                        origin.Y + rawBounds.Bottom - measuredAnchor.Y,
                        origin.X + rawBounds.Right - measuredAnchor.X,
                        origin.Y + rawBounds.Top - measuredAnchor.Y);
                }

                var candidates = new List<Point>();
                foreach (double x in new[] { raw.Min.X, raw.Max.X })
                foreach (double y in new[] { raw.Min.Y, raw.Max.Y })
                foreach (double z in new[] { raw.Min.Z, raw.Max.Z })
                    candidates.Add(Project(raw.Transform.OfPoint(new XYZ(x, y, z))));
                return new Box(candidates.Min(p => p.X), candidates.Min(p => p.Y), candidates.Max(p => p.X), candidates.Max(p => p.Y));
            }
            finally
            {
                sub.RollBack();
                if (changed) _doc.Regenerate();
            }
        }

        /// <summary>
        /// Measures a leader tag's text by sending the leader far away twice in opposite diagonal
        /// directions and combining the two boxes.
        /// </summary>
        Box CalloutTextBox(IndependentTag tag)
        {
            using var sub = new SubTransaction(_doc);
            sub.Start();
            bool changed = false;
            try
            {
                var head = Project(tag.TagHeadPosition);
                if (_view is ViewPlan && _view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH)?.AsInteger() == 1 && Math.Abs(_right.Y) > 1e-8)
                {
                    _view.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH).Set(0);
                    changed = true;
                    _doc.Regenerate();
                }
                var headPoint = tag.TagHeadPosition;
                // The throw distance is at least 1000 internal units, or 4 times the largest
                // distance of any edge endpoint from the view origin, so the leader runs well past
                // the drawn segments.
                double side = Math.Max(1000.0, _edges.SelectMany(e => new[] { e.Item1, e.Item2 }).Max(p => p.Length) * 4);
                // Moves every leader end, elbow and, where allowed, start to the displaced point,
                // puts the head back, and measures the bounding box.
                Box Bounds(double shift)
                {
                    var displaced = headPoint + new XYZ(shift, shift, 0);
                    foreach (var reference in tag.GetTaggedReferences())
                    {
                        tag.SetLeaderEnd(reference, displaced);
                        tag.SetLeaderElbow(reference, displaced + XYZ.BasisX);
                        if (RevitCompatibility.FreeLeaderStart(tag))
                            RevitCompatibility.SetLeaderStart(tag, reference, displaced + XYZ.BasisX * 2);
                    }
                    tag.TagHeadPosition = headPoint;
                    _doc.Regenerate();
                    return WorldBox(tag.get_BoundingBox(_view) ?? throw new InvalidOperationException("No se pudo medir el texto del rumbo con su directriz."));
                }
                // Free leader ends are set first so the leader ends can be moved.
                tag.LeaderEndCondition = LeaderEndCondition.Free;
                var forward = Bounds(side);
                var backward = Bounds(-side);
                // With the leader up and right, the left and bottom edges belong to the head; with
                // it down and left, the right and top do. Example: head at (10,20) and side 1000
                // puts ends at (1010,1020) and (-990,-980).
                var raw = new Box(forward.Left, forward.Bottom, backward.Right, backward.Top);
                // When the orientation was switched, the box is shifted relative to the head's
                // projected position; otherwise its corners are projected.
                return changed
                    ? new Box(head.X + raw.Left - headPoint.X, head.Y + raw.Bottom - headPoint.Y, head.X + raw.Right - headPoint.X, head.Y + raw.Top - headPoint.Y)
                    : ProjectWorldBox(raw);
            }
            finally
            {
                sub.RollBack();
                if (changed) _doc.Regenerate();
            }
        }
    }
}
