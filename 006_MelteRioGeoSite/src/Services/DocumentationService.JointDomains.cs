/*
 * Builds one list of scored placement candidates for each annotation that has to be placed. Spot
 * coordinates come first, one per distinct segment start vertex, then a bearing tag for each
 * distinct segment, shortest first. Each annotation is measured once by creating a temporary tag
 * inside a SubTransaction, reading its box in sheet coordinates and rolling back, so the model is
 * left unchanged. The measured box is then shifted to many trial positions and kept only where the
 * Free, LeaderFree and ArrowFree checks pass. The method returns null as soon as one annotation
 * gets no candidate or a measurement fails, so a caller gets either a domain for every annotation
 * or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteRio.GeoSite.Commands;
using System.Text.Json;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
            /// <summary>
            /// A coordinateType of zero or less skips the coordinate domains entirely, but the
            /// bearing domains are still built and use bearingType.Id. When allowRouted is true,
            /// the BuildRoutedDomains candidates are appended to each coordinate domain.
            /// </summary>
            private List<List<AnnotationPlacementSolver.Candidate<JointTarget>>> BuildJointDomains(List<(PropertyLine O, Segment S, string L)> targets, long coordinateType, FamilySymbol bearingType, bool allowRouted = false)
            {
                // Sorting by owner id and then by the segment's position in _segments makes the
                // domain order repeatable. OrderBy builds a new list, so the caller's list is not
                // reordered.
                targets = targets.OrderBy(t => t.O.Id.Value).ThenBy(t => _segments.IndexOf(t.S)).ToList();
                // Translates a box by d. Boxes are measured once at a reference point and then
                // moved to each trial position with this instead of being measured again.
                DocumentationLayout.Box Shift(DocumentationLayout.Box to, DocumentationLayout.Point d) => new(to.Left + d.X, to.Bottom + d.Y, to.Right + d.X, to.Top + d.Y);
                var domains = new List<List<AnnotationPlacementSolver.Candidate<JointTarget>>>();
                // seenJointEnds stops a vertex shared by two consecutive segments from getting two
                // coordinates, and seenDistance stops a segment with the same ends from getting
                // two bearing tags.
                var seenJointEnds = new List<XYZ>(); var seenDistance = new List<Segment>();
                var coordinateId = coordinateType > 0L ? _doc.GetElement(new ElementId(coordinateType)) : null;
                var valueType = coordinateId?.get_Parameter(BuiltInParameter.SPOT_ELEV_VALUE_TYPE)?.AsElementId();
                // The rounding value is read through the coordinate type's value-type element. If
                // any lookup on the way is missing, precision falls back to 0.0.
                var precision = valueType is null ? 0.0 : _doc.GetElement(valueType)?.get_Parameter(BuiltInParameter.ROUNDING_RULE_ROUND_VALUE_TO)?.AsDouble() ?? 0.0;
                // El desplazamiento mínimo conserva un margen propio sobre el valor de precisión del tipo seleccionado,
                // siempre en espacio papel.
                var minimum = Math.Max(_offset, precision * _view.Scale + _gap);
                // An empty sequence replaces the targets when no coordinate type is given, so this
                // loop body never runs.
                foreach (var (owner, segment, label) in coordinateType > 0L ? targets : Enumerable.Empty<(PropertyLine, Segment, string)>())
                {
                    var vertex = Project(segment.A);
                    // The tolerance is 0.0001 internal units, compared on the model point A before
                    // projection.
                    if (seenJointEnds.Any(p => p.DistanceTo(segment.A) < 0.0001)) continue;
                    seenJointEnds.Add(segment.A);
                    var candidates = new List<AnnotationPlacementSolver.Candidate<JointTarget>>();
                    // Orientation 0 moves the text horizontally away from the vertex on each side,
                    // giving two layouts. Orientation 1 moves it up or down while the leader still
                    // runs in direction, giving four layouts. That makes six measured layouts per
                    // vertex.
                    for (var endpointOrientation = 0; endpointOrientation <= 1; endpointOrientation++)
                    for (var direction = 1; direction >= -1; direction -= 2)
                    foreach (var offsetDirection in endpointOrientation == 0 ? new[] { 1 } : new[] { 1, -1 })
                    {
                        // Each layout is measured in its own sub-transaction and rolled back
                        // further down, so only the numbers it yields survive.
                        using var sub = new SubTransaction(_doc);
                        sub.Start();
                        // El extremo de la línea se ubica después de medir el texto en coordenadas de hoja.
                        var point = vertex + (endpointOrientation == 0 ? new DocumentationLayout.Point(minimum * direction, 0) : new DocumentationLayout.Point(0, minimum * offsetDirection));
                        // The leader end starts six offsets beyond the point in the text
                        // direction. The loop below then corrects it.
                        var end = point + new DocumentationLayout.Point(_offset * 6 * direction, 0);
                        var tag = NewJointCoordinate(segment, coordinateType, label, point, end);
                        var textBox = CoordinateTextBox(tag);
                        // Up to four passes line the text's near edge up with point plus or minus
                        // _gap by sliding the leader end. For example, with direction 1, point.X
                        // 10, _gap 0.5 and b.Left 11, horizontal is -0.5 and the end moves left by
                        // 0.5. A pass stops early once the error is under 1E-06.
                        for (var adjustment = 0; adjustment < 4 && textBox.HasValue; adjustment++)
                        {
                            var b = textBox!.Value;
                            var horizontal = direction > 0 ? point.X + _gap - b.Left : point.X - _gap - b.Right;
                            if (Math.Abs(horizontal) < 1E-06) break;
                            end += new DocumentationLayout.Point(horizontal, 0);
                            tag.LeaderEndPosition = Unproject(end);
                            // The tag is regenerated before and after SetPointPrefix, so the next
                            // measurement sees both the moved end and the prefixed text.
                            _doc.Regenerate();
                            SetPointPrefix(tag, label);
                            _doc.Regenerate();
                            textBox = CoordinateTextBox(tag);
                        }
                        // If either the compact measurement or the second measurement with the
                        // true flag is missing, the whole method returns null, not just this
                        // layout.
                        if (textBox is not { } compactBox || CoordinateTextBox(tag, true) is not { } rotated) { sub.RollBack(); return null; }
                        // Storing the boxes and the leader end relative to point lets the loop
                        // below reuse them at every distance without creating another tag.
                        var localRotated = Shift(rotated, new DocumentationLayout.Point(-point.X, -point.Y));
                        var localCompact = Shift(compactBox, new DocumentationLayout.Point(-point.X, -point.Y));
                        var jointEnd = Project(tag.LeaderEndPosition) - point;
                        sub.RollBack();
                        // The trial distances are minimum first, then 5 to 120 mm of paper
                        // converted to model units through the view scale, keeping only those at
                        // or beyond minimum. At scale 100, 5 mm paper becomes 500 mm in the model.
                        foreach (var delta in new[] { minimum }.Concat(Enumerable.Range(5, 116).Select(mm => UnitUtils.ConvertToInternalUnits(mm * _view.Scale, UnitTypeId.Millimeters))).Where(d => d >= minimum).Distinct())
                        {
                            var shiftedPoint = vertex + (endpointOrientation == 0 ? new DocumentationLayout.Point(delta * direction, 0) : new DocumentationLayout.Point(0, delta * offsetDirection));
                            var shiftedEnd = shiftedPoint + jointEnd;
                            var horizontal = Shift(localRotated, shiftedPoint);
                            var vertical = Shift(localCompact, shiftedPoint);
                            var arrow = ArrowBox(coordinateType, vertex, shiftedPoint);
                            // A layout is dropped when the text, the leader or the arrow hits
                            // occupied space, or when the leader's first leg crosses the text. The
                            // jointEnd.Length test does not depend on delta, so a short leader
                            // rejects every distance for this layout.
                            if (!Free(horizontal) || !LeaderFree(vertex, shiftedPoint, shiftedEnd)
                                || !ArrowFree(arrow, vertex)
                                || DocumentationLayout.SegmentHitsBox(vertex, shiftedPoint, vertical)
                                || jointEnd.Length < _offset) continue;
                            var result = new JointTarget(owner, segment, label, true, shiftedPoint, shiftedEnd, default, 0, false);
                            var targetsList = new List<(DocumentationLayout.Point From, DocumentationLayout.Point To)> { (vertex, shiftedPoint), (shiftedPoint, shiftedEnd) };
                            // The extra 0.1 offset breaks ties against vertically offset layouts
                            // at the same distance.
                            var cost = delta + (endpointOrientation == 1 ? _offset * 0.1 : 0);
                            candidates.Add(new(result, horizontal, targetsList, cost, arrow, precision * _view.Scale));
                        }
                    }
                    if (allowRouted)
                        candidates.AddRange(BuildRoutedDomains(owner, segment, label, coordinateType));
                    // One vertex without any candidate is logged and abandons all the domains.
                    if (candidates.Count == 0)
                    {
                        GeoSiteLog.Write("JOINT_LAYOUT_EMPTY_DOMAIN", $"Coordenada={label}; escala=1:{_view.Scale}");
                        return null;
                    }
                    domains.Add(candidates);
                }
                // This runs whether or not coordinates were built.
                foreach (var (owner, segment, label) in targets.OrderBy(t => t.S.Curve.Length))
                {
                    if (seenDistance.Any(e => SameEnds(new NativeEdge(e.A, e.Z, null, null), segment.A, segment.Z))) continue;
                    seenDistance.Add(segment);
                    // Arc segments are handed to BuildArcDomains, and an empty result abandons
                    // everything.
                    if (segment.Curve is Arc) { var r = BuildArcDomains(owner, segment); if (r.Count == 0) return null; domains.Add(r); continue; }
                    var start = Project(segment.A); var direction = Project(segment.Z) - start;
                    // The normal is the segment direction turned 90 degrees counterclockwise and
                    // scaled to unit length.
                    var normal = new DocumentationLayout.Point(-direction.Y / direction.Length, direction.X / direction.Length);
                    // The angle is folded into the range -π/2 to π/2. A segment pointing left has
                    // an angle of π, which becomes 0, so the tag is not drawn upside down.
                    var angle = Math.Atan2(direction.Y, direction.X);
                    if (angle > Math.PI / 2) angle -= Math.PI;
                    if (angle < -Math.PI / 2) angle += Math.PI;
                    DocumentationLayout.Box textBox;
                    DocumentationLayout.Point textHead;
                    using (var measurement = new SubTransaction(_doc))
                    {
                        measurement.Start();
                        // A leaderless tag is placed at the segment midpoint and rotated. Only its
                        // box and head position are kept, and the offset from the head is reused
                        // at every trial point.
                        var measurementTag = IndependentTag.Create(_doc, bearingType.Id, _view.Id, segment.TagReference, false, TagOrientation.AnyModelDirection, Unproject(start + direction * 0.5));
                        measurementTag.RotationAngle = angle;
                        _doc.Regenerate();
                        if (TextBox(measurementTag) is not { } rectangle) { measurement.RollBack(); return null; }
                        textBox = rectangle;
                        textHead = Project(measurementTag.TagHeadPosition);
                        measurement.RollBack();
                    }
                    var candidates = new List<AnnotationPlacementSolver.Candidate<JointTarget>>();
                    // This gives 6 margins × 5 fractions × 2 sides, or 60 inline trials. The cost
                    // is margin plus the distance from the midpoint, counted in offsets. For
                    // example, margin 1 and fraction 0.3 cost 1.2 × _offset.
                    foreach (var margin in new[] { 0.5, 0.75, 1, 1.25, 1.5, 2 })
                    foreach (var fraction in new[] { 0.5, 0.3, 0.7, 0.15, 0.85 })
                    foreach (var offsetDirection in new[] { 1, -1 })
                    {
                        var point = start + direction * fraction + normal * (_offset * margin * offsetDirection);
                        var displayBox = Shift(textBox, point - textHead);
                        if (!Free(displayBox)) continue;
                        // Inline candidates carry no leader segments, a null arrow and zero
                        // precision.
                        candidates.Add(new(new JointTarget(owner, segment, "", false, default, default, point, angle, false), displayBox,
                            new() { },
                            _offset * margin + Math.Abs(fraction - .5) * _offset,
                            null!, 0));
                    }
                    {
                        // The leader fallback starts at the curve's normalized midpoint.
                        var vertex = Project(segment.Curve.Evaluate(.5, true));
                        DocumentationLayout.Box leaderBox;
                        DocumentationLayout.Point leaderHead;
                        using (var leaderMeasurement = new SubTransaction(_doc))
                        {
                            leaderMeasurement.Start();
                            // The leader tag is measured horizontally with a free leader end, so
                            // its box can be moved anywhere.
                            var leaderTag = IndependentTag.Create(_doc, bearingType.Id, _view.Id, segment.TagReference, true, TagOrientation.Horizontal, Unproject(vertex));
                            leaderTag.LeaderEndCondition = LeaderEndCondition.Free;
                            _doc.Regenerate();
                            if (TextBox(leaderTag) is not { } rectangle) { leaderMeasurement.RollBack(); return null; }
                            leaderBox = rectangle;
                            leaderHead = Project(leaderTag.TagHeadPosition);
                            leaderMeasurement.RollBack();
                        }
                        // This gives 13 shoulders × 8 lengths × 2 orientations × 2 offset signs ×
                        // 2 sides, or 832 trials. The shoulder leaves the vertex vertically for
                        // orientation 0 and horizontally for orientation 1, and the second leg
                        // runs along the other axis.
                        foreach (var shoulderMm in new double[] {4,6,9,12,16,20,24,30,40,50,60,80,100})
                        foreach (var lengthMm in new double[] {4,8,12,16,24,36,48,60})
                        for (var orientation = 0; orientation <= 1; orientation++)
                        foreach (var offsetSign in new[] {1,-1})
                        foreach (var side in new[] {1,-1})
                        {
                            var shoulder = UnitUtils.ConvertToInternalUnits(shoulderMm * _view.Scale, UnitTypeId.Millimeters);
                            var length = UnitUtils.ConvertToInternalUnits(lengthMm * _view.Scale, UnitTypeId.Millimeters);
                            var breakpoint = orientation == 0 ? vertex + new DocumentationLayout.Point(0, shoulder * offsetSign) : vertex + new DocumentationLayout.Point(shoulder * offsetSign, 0);
                            var anchor = breakpoint + (orientation == 0 ? new DocumentationLayout.Point(length * side, 0) : new DocumentationLayout.Point(0, length * side));
                            var box = Shift(leaderBox, anchor - leaderHead);
                            if (!Free(box) || !LeaderFree(vertex, breakpoint, anchor) || DocumentationLayout.SegmentHitsBox(vertex, breakpoint, box)) continue;
                            candidates.Add(new(new JointTarget(owner, segment, "", false, breakpoint, vertex, anchor, 0, true), box,
                                new() { (vertex, breakpoint), (breakpoint, anchor) },
                                shoulder + length + _offset * 20, null!, 0));
                        }
                        // With fewer than 12 candidates, other points along the curve are tried.
                        // The straight shoulders are tried first, then the diagonal ones, and the
                        // search stops after the first pass that adds anything.
                        if (candidates.Count < 12)
                            foreach (var routedShoulder in new[] {false,true})
                            {
                                var initial = candidates.Count;
                                foreach (var fraction in new[] {0.25, 0.75, 0.1, 0.9, 0.05, 0.95})
                                foreach (var shoulderMm in new double[] {2,3,4,6,9,12,16,24,40,60,100})
                                foreach (var lengthMm in new double[] {4,8,12,24,40,60})
                                foreach (var orientation in new[] {0,1})
                                foreach (var offsetSign in new[] {1,-1})
                                foreach (var side in new[] {1,-1})
                                {
                                    // vertex is overwritten for each trial point, and nothing
                                    // after this loop reads it.
                                    vertex = Project(segment.Curve.Evaluate(fraction, true));
                                    var a = UnitUtils.ConvertToInternalUnits(shoulderMm * _view.Scale, UnitTypeId.Millimeters);
                                    var b = UnitUtils.ConvertToInternalUnits(lengthMm * _view.Scale, UnitTypeId.Millimeters);
                                    // When routedShoulder is true, the shoulder also moves a ×
                                    // side along the other axis, which gives a diagonal first leg.
                                    var breakpoint = orientation == 0 ? vertex + new DocumentationLayout.Point(routedShoulder ? a * side : 0, a * offsetSign) : vertex + new DocumentationLayout.Point(a * offsetSign, routedShoulder ? a * side : 0);
                                    var anchor = breakpoint + (orientation == 0 ? new DocumentationLayout.Point(b * side, 0) : new DocumentationLayout.Point(0, b * side));
                                    var box = Shift(leaderBox, anchor - leaderHead);
                                    if (!Free(box) || !LeaderFree(vertex, breakpoint, anchor) || DocumentationLayout.SegmentHitsBox(vertex, breakpoint, box)) continue;
                                    candidates.Add(new(new JointTarget(owner, segment, "", false, breakpoint, vertex, anchor, 0, true), box,
                                        new() { (vertex, breakpoint), (breakpoint, anchor) },
                                        a + b + _offset * (routedShoulder ? 40 : 21), null!, 0));
                                }
                                if (candidates.Count > initial) break;
                            }
                        if (candidates.Count == 0)
                        {
                            // The log records the measured inline box, the segment geometry and
                            // the occupied and crop state as JSON.
                            GeoSiteLog.Write("JOINT_LAYOUT_EMPTY_DOMAIN", JsonSerializer.Serialize(new { label, scale = _view.Scale, box = textBox, head = textHead, anchor = start, direction, normal, occupied = _occupied, crop = _crop }));
                            return null;
                        }
                        domains.Add(candidates);
                    }
                }
                return domains;
            }
    }
}
