/*
 * Places spot coordinates, arc labels and bearing tags in a Revit view, and checks each one
 * against a shared model of occupied space before keeping it. CommitJoint takes candidates that
 * were already solved together and creates them in order. It throws as soon as Revit's regenerated
 * geometry drifts from the plan or collides with something. PlaceCoordinate runs its own search
 * over leader lengths and directions. It tries each position inside a SubTransaction that is
 * rolled back unless the measured text is clear, and it falls back to PlaceCrowdedCoordinate when
 * no position fits. Kept elements are recorded in _occupied and _leaders and counted in
 * report.Created, so later placements avoid them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
private sealed partial class LayoutContext
{
    /// <summary>
    /// Creates one element per candidate, in solution order. Each kept element goes into _occupied
    /// or _leaders before the next candidate is checked, so later Free and LeaderFree tests already
    /// see earlier results. Any mismatch throws, and this method does no rollback of elements it
    /// has already created.
    /// </summary>
    private void CommitJoint(
        IEnumerable<AnnotationPlacementSolver.Candidate<JointTarget>> solution,
        long coordinateType,
        FamilySymbol bearingType,
        Report report)
    {
        foreach (var candidate in solution)
        {
            var target = candidate.Target;
            Element created;
            if (target.Coordinate)
            {
                // Without a Route the coordinate gets a single shoulder at Bend and its end at
                // End. With a Route, the head and every route point are unprojected at height 0
                // and handed to RoutedCoordinateService.
                var native = target.Route == null
                    ? NewJointCoordinate(target.Segment, coordinateType, target.Prefix, target.Bend, target.End)
                    : RoutedCoordinateService.Create(
                        _doc,
                        _view,
                        target.Segment.StartReference,
                        target.Segment.A,
                        coordinateType,
                        target.Prefix,
                        Unproject(target.Head, 0),
                        target.Route.Select(p => Unproject(p, 0)).ToList(),
                        target.Line);
                // The check uses the box Revit actually produced, not the planned candidate.Body,
                // so any drift between plan and regenerated geometry is caught here.
                var nativeBox = CoordinateTextBox(native, true);
                var nativeFree = nativeBox.HasValue && Free(nativeBox.Value);
                var contentClear = CoordinateContentClear(native);
                if (!nativeBox.HasValue || !nativeFree || !contentClear)
                {
                    // The log records the planned body and the actual box, plus the occupied
                    // boxes, edges and leaders that hit the actual box grown by _gap. The three
                    // collision lists are null when no box could be measured.
                    GeoSiteLog.Write(
                        "JOINT_NATIVE_REJECT",
                        JsonSerializer.Serialize(new
                        {
                            Anotacion = _view.Id.Value,
                            Escala = _view.Scale,
                            Prefijo = target.Prefix,
                            Original = candidate.Body,
                            Actual = nativeBox,
                            Libre = Free(candidate.Body),
                            LibreActual = nativeFree,
                            TextoClaro = contentClear,
                            Codo = target.Bend,
                            Final = target.End,
                            Colisiones = nativeBox?.Expand(_gap) is DocumentationLayout.Box body
                                ? _occupied.Where(p => body.Overlaps(p.Value)).ToList()
                                : null,
                            Lineas = nativeBox?.Expand(_gap) is DocumentationLayout.Box edgeBox
                                ? _edges.Where(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, edgeBox)).ToList()
                                : null,
                            Rutas = nativeBox?.Expand(_gap) is DocumentationLayout.Box leaderBox
                                ? _leaders.Where(e => DocumentationLayout.SegmentHitsBox(e.A, e.B, leaderBox)).ToList()
                                : null
                        }));
                    throw new InvalidOperationException(
                        "No hay espacio en la comprobación nativa de la distribución conjunta.");
                }
                if (target.Route == null)
                {
                    // The two leader legs, origin to shoulder and shoulder to end, are stored
                    // under the element id so later LeaderFree checks route around them.
                    _leaders.Add((native.Id.Value, Project(native.Origin), Project(native.LeaderShoulderPosition)));
                    _leaders.Add((native.Id.Value,
                        Project(native.LeaderShoulderPosition), Project(native.LeaderEndPosition)));
                    _generatedCoordinates[native.Id.Value] = new CoordinatePlacement(
                        target.Segment, coordinateType, target.Line, target.Prefix);
                    // The text box is keyed by the positive id and the arrow body by the negated
                    // id, so both footprints of one element live in the same dictionary. For
                    // example, element 4512 occupies keys 4512 and -4512.
                    _occupied[native.Id.Value] = nativeBox.Value;
                    _occupied[-native.Id.Value] = ArrowBox(
                        coordinateType, Project(native.Origin), Project(native.LeaderShoulderPosition));
                }
                else
                {
                    // Routed coordinates are registered only through AddOccupied and are not added
                    // to _generatedCoordinates.
                    AddOccupied(native);
                }
                created = native;
            }
            else if (target.ArcLabel)
            {
                // Single throws when no text note type has exactly this name, or when more than
                // one does.
                var arcType = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>().Single(t => t.Name == "3DS_ARC_2.50 mm");
                var note = TextNote.Create(
                    _doc, _view.Id, Unproject(target.Head, 0), ArcText((Arc)target.Segment.Curve),
                    new TextNoteOptions(arcType.Id) { HorizontalAlignment = HorizontalTextAlignment.Center });
                _doc.Regenerate();
                if (target.Callout)
                {
                    // A positive ArcLeaderSide selects the _L straight leader; zero or negative
                    // selects _R.
                    var leader = note.AddLeader(target.ArcLeaderSide > 0
                        ? TextNoteLeaderTypes.TNLT_STRAIGHT_L
                        : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                    // The end is set and regenerated before the elbow, then regenerated again, so
                    // the comparison below reads the final leader.
                    leader.End = Unproject(target.End, 0);
                    _doc.Regenerate();
                    leader.Elbow = Unproject(target.Bend, 0);
                    _doc.Regenerate();
                    var e = Project(leader.End) - target.End;
                    var b = Project(leader.Elbow) - target.Bend;
                    var anchor = Project(leader.Anchor);
                    // The leader must match the plan within 1e-6 and form an exact L. End and
                    // elbow must share X, elbow and anchor must share Y, and the three points must
                    // pass LeaderFree.
                    if (e.Length > 0.000001 || b.Length > 0.000001 ||
                        Math.Abs(Project(leader.End).X - Project(leader.Elbow).X) > 0.000001 ||
                        Math.Abs(Project(leader.Elbow).Y - anchor.Y) > 0.000001 ||
                        !LeaderFree(Project(leader.End), Project(leader.Elbow), anchor))
                    {
                        throw new InvalidOperationException(
                            "No hay espacio en la llamada nativa conjunta del arco.");
                    }
                }
                // The note's footprint is checked only after any leader exists, so the box
                // measured here is of the finished note.
                var bounds = TextBox(note);
                if (!bounds.HasValue || !Free(bounds.Value))
                {
                    throw new InvalidOperationException(
                        "No hay espacio en la huella nativa conjunta del arco.");
                }
                AddOccupied(note);
                created = note;
            }
            else
            {
                // Callout tags are created horizontal and get a leader. Other tags follow model
                // direction and are rotated to target.Angle before regeneration.
                var tag = IndependentTag.Create(
                    _doc, bearingType.Id, _view.Id, target.Segment.TagReference, false,
                    target.Callout ? TagOrientation.Horizontal : TagOrientation.AnyModelDirection,
                    Unproject(target.Head, 0));
                if (!target.Callout) tag.RotationAngle = target.Angle;
                _doc.Regenerate();
                if (target.Callout)
                {
                    tag.HasLeader = true;
                    // The Free end condition is set before SetLeaderEnd, so the end can be placed
                    // at the planned point.
                    tag.LeaderEndCondition = LeaderEndCondition.Free;
                    tag.SetLeaderEnd(target.Segment.TagReference, Unproject(target.End, 0));
                    tag.SetLeaderElbow(target.Segment.TagReference, Unproject(target.Bend, 0));
                    _doc.Regenerate();
                    // Revit's reported end and elbow are projected back and compared with the
                    // plan; a drift over 1e-6 rejects the whole commit.
                    var endDelta = Project(tag.GetLeaderEnd(target.Segment.TagReference)) - target.End;
                    var elbowDelta = Project(tag.GetLeaderElbow(target.Segment.TagReference)) - target.Bend;
                    if (endDelta.Length > 0.000001 || elbowDelta.Length > 0.000001)
                    {
                        throw new InvalidOperationException(
                            "No hay espacio en el recorrido ortogonal nativo del rumbo conjunto.");
                    }
                }
                var bounds = TextBox(tag);
                if (!bounds.HasValue || !Free(bounds.Value))
                {
                    throw new InvalidOperationException(
                        "No hay espacio en la comprobación nativa del rumbo conjunto.");
                }
                // Tags store only their text box. Their leader legs use the planned End and Bend,
                // with the second leg ending at the regenerated head.
                _occupied[tag.Id.Value] = bounds.Value;
                created = tag;
                if (target.Callout)
                {
                    _leaders.Add((tag.Id.Value, target.End, target.Bend));
                    _leaders.Add((tag.Id.Value, target.Bend, Project(tag.TagHeadPosition)));
                }
            }
            // Every kind of created element is marked with its property line and counted.
            DocumentationService.Mark(created, target.Line);
            report.Created++;
        }
    }

    /// <summary>
    /// Creates a spot coordinate at segment.A with its shoulder at bend and its end at end, then
    /// reapplies type, shoulder flag and both positions explicitly. After one regeneration it sets
    /// the prefix and regenerates again. It throws if Revit returns null.
    /// </summary>
    private SpotDimension NewJointCoordinate(
        DocumentationService.Segment segment,
        long typeId,
        string prefix,
        DocumentationLayout.Point bend,
        DocumentationLayout.Point end)
    {
        var created = _doc.Create.NewSpotCoordinate(
            _view, segment.StartReference, segment.A, Unproject(bend, 0), Unproject(end, 0), segment.A, true)
            ?? throw new InvalidOperationException("Revit no pudo colocar la coordenada puntual.");
        created.ChangeTypeId(new ElementId(typeId));
        created.LeaderHasShoulder = true;
        created.LeaderShoulderPosition = Unproject(bend, 0);
        created.LeaderEndPosition = Unproject(end, 0);
        _doc.Regenerate();
        DocumentationService.SetPointPrefix(created, prefix);
        _doc.Regenerate();
        return created;
    }

    /// <summary>
    /// Searches candidate positions for a spot coordinate at segment.A. The head goes straight out,
    /// horizontally in mode 0 or vertically in mode 1, and a horizontal shoulder runs from head to
    /// end. skipPlacements discards that many acceptable positions first; with 2, the third
    /// acceptable position is kept.
    /// </summary>
    public void PlaceCoordinate(
        DocumentationService.Segment segment,
        long typeId,
        PropertyLine line,
        string prefix,
        Report report,
        bool allowRepair = true,
        int skipPlacements = 0)
    {
        var gh = Project(segment.A);
        // natural is the shortest acceptable arrow: the arrowhead size of the type scaled to the
        // view plus _gap, but never less than _offset. Example: an arrow of 0.01 at scale 100 with
        // gap 0.2 gives 1.2. With no arrowhead, natural is max(_offset, _gap).
        var marker = _doc.GetElement(new ElementId(typeId)).get_Parameter(
            BuiltInParameter.LEADER_ARROWHEAD)?.AsElementId();
        double arrow = marker != null
            ? _doc.GetElement(marker)?.get_Parameter(BuiltInParameter.ARROW_SIZE)?.AsDouble() ?? 0
            : 0;
        double natural = Math.Max(_offset, arrow * _view.Scale + _gap);
        // outer is the shortest segment with either endpoint within 0.0001 of segment.A; First
        // throws if none touches it.
        var outer = _segments.Where(s => s.A.DistanceTo(segment.A) < 0.0001
            || s.Z.DistanceTo(segment.A) < 0.0001).OrderBy(s => s.Curve.Length).First();
        var axis = Project(outer.Z) - Project(outer.A);
        // Los lados muy cortos que prolongan otra cara ya dimensionada están dentro de la cota
        // de superficie; las costillas perpendiculares pueden ser largas y aun así disponen de un
        // eje solo suyo, que conserva su izquierda o derecha aunque la punta apunte vertical.
        bool sharedLatitude = outer.Curve.Length / _view.Scale <
            UnitUtils.ConvertToInternalUnits(30.0, UnitTypeId.Millimeters) &&
            Math.Abs(axis.X) > Math.Abs(axis.Y);
        var latitudes = new[] { 1.0, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 3.5, 4.0 };
        // For a shared latitude, all nine short multipliers are tried vertically before
        // horizontally; otherwise horizontally first. Longer levels follow. Some pairs, such as
        // (6, vertical), appear twice, and the repeat can use the deltas learned on the first
        // pass.
        var levels = (sharedLatitude ? latitudes.Select(level => (level, 1)).Concat(latitudes.Select(level => (level, 0)))
            : latitudes.Select(level => (level, 0)).Concat(latitudes.Select(level => (level, 1))))
            .Concat(new[] { 5.0, 6.0, 7.0, 8.0, 9.0, 10.0, 11.0, 12.0 }.Select(level => (level, 1)))
            .Concat(new[] { 6.0, 8.0, 12.0 }.Select(level => (level, 1)))
            .Concat(new[] { 6.0, 8.0, 12.0 }.Select(level => (level, 0)))
            .Concat(new[] { 14.0, 16.0, 18.0, 20.0, 24.0, 28.0, 32.0, 40.0, 48.0, 56.0, 64.0 }
                .Select(level => (level, 1)))
            .Concat(new[] { 16.0, 24.0, 32.0, 40.0, 48.0, 56.0, 64.0 }.Select(level => (level, 0)));
        DocumentationLayout.Box Shift(DocumentationLayout.Box box, DocumentationLayout.Point delta)
            => new(box.Left + delta.X, box.Bottom + delta.Y, box.Right + delta.X, box.Top + delta.Y);
        // Keyed by (mode, horizontal, vertical), despite the field names. It keeps the last
        // measured body and text box relative to the head, and the shoulder offset, for that
        // direction. Later levels can then rule out a position without creating anything.
        var failedDeltas = new Dictionary<(int Background, int X, int Y), (
            DocumentationLayout.Box Box,
            DocumentationLayout.Box Text,
            DocumentationLayout.Point Delta)>();
        // The default vertical direction is downward. For a shared latitude, it flips upward when
        // a point a quarter of natural above the origin lies outside the first boundary loop.
        int verticalDirection = -1;
        if (sharedLatitude && !DocumentationLayout.Contains(
            RevitCompatibility.GetBoundary(line)[0]
                .SelectMany(c => DocumentationService.Samples(c).SkipLast(1)).Select(Project).ToList(),
            gh + new DocumentationLayout.Point(0, natural * 0.25))) verticalDirection = 1;
        int horizontalDirection = 1;
        // When outside placement is preferred, both directions point toward whichever side the
        // quarter-natural test point falls outside the boundary.
        if (_preferOutside)
        {
            var polygon = RevitCompatibility.GetBoundary(line)[0]
                .SelectMany(c => DocumentationService.Samples(c).SkipLast(1)).Select(Project).ToList();
            var inside = DocumentationLayout.Contains(polygon, gh + new DocumentationLayout.Point(natural * 0.25, 0));
            horizontalDirection = inside ? -1 : 1;
            verticalDirection = DocumentationLayout.Contains(
                polygon, gh + new DocumentationLayout.Point(0, natural * 0.25)) ? -1 : 1;
        }
        foreach (var (multiplier, mode) in levels)
        {
            // Mode 0 makes a single vertical pass; mode 1 tries the preferred vertical side and
            // then the opposite one. Both horizontal sides are always tried, since horizontal also
            // sets the shoulder side.
            foreach (var vertical in mode == 0 ? new[] { 1 } : new[] { verticalDirection, -verticalDirection })
            foreach (var horizontal in new[] { horizontalDirection, -horizontalDirection })
            {
                // Above multiplier 12, an arrow longer than 200 mm on paper is skipped. Example:
                // at scale 100 the limit is about 65.6 feet, so with _offset 2, multiplier 32 (64)
                // is tried and 40 (80) is skipped.
                if (multiplier > 12 && _offset * multiplier >
                    UnitUtils.ConvertToInternalUnits(200.0, UnitTypeId.Millimeters) * _view.Scale) continue;
                var arrowLength = Math.Max(_offset * multiplier, natural);
                var head = gh + (mode == 1
                    ? new DocumentationLayout.Point(0, arrowLength * vertical)
                    : new DocumentationLayout.Point(arrowLength * horizontal, 0));
                // The first guess for the shoulder is six offsets long, on the horizontal side.
                var end = head + new DocumentationLayout.Point(_offset * 6.0 * horizontal, 0);
                var deltaKey = (mode, horizontal, vertical);
                // A previous trial in the same direction supplies the shoulder offset. The level
                // is skipped early if the shifted text is not free or the arrow leg crosses the
                // shifted body.
                if (failedDeltas.TryGetValue(deltaKey, out var failed))
                {
                    end = head + failed.Delta;
                    if (!Free(Shift(failed.Text, head)) ||
                        DocumentationLayout.SegmentHitsBox(gh, head, Shift(failed.Box, head))) continue;
                }
                var bodyBox = ArrowBox(typeId, gh, head);
                // Cheap geometric checks run before any element is created.
                if (LeaderFree(gh, head, end) && ArrowFree(bodyBox, gh))
                {
                    // Each trial lives in its own subtransaction, so a rejected or skipped
                    // position leaves no trace in the document.
                    using var subtransaction = new SubTransaction(_doc);
                    subtransaction.Start();
                    var created = _doc.Create.NewSpotCoordinate(
                        _view, segment.StartReference, segment.A, Unproject(head, 0),
                        Unproject(end, 0), segment.A, true)
                        ?? throw new InvalidOperationException("Revit no pudo colocar la coordenada puntual.");
                    created.ChangeTypeId(new ElementId(typeId));
                    created.LeaderHasShoulder = true;
                    created.LeaderShoulderPosition = Unproject(head, 0);
                    created.LeaderEndPosition = Unproject(end, 0);
                    _doc.Regenerate();
                    DocumentationService.SetPointPrefix(created, prefix);
                    _doc.Regenerate();
                    var measured = CoordinateTextBox(created, false);
                    // Up to four times, the end is moved so the text's near edge sits _gap beyond
                    // the head. Example: horizontal 1, head.X 10, gap 0.2, bounds.Left 9.9 gives
                    // step 0.3, so the end moves right by 0.3. The loop stops once the step is
                    // below 1e-6.
                    for (int attempt = 0; attempt < 4 && measured.HasValue; attempt++)
                    {
                        var bounds = measured.Value;
                        double step = horizontal > 0 ? head.X + _gap - bounds.Left
                            : head.X - _gap - bounds.Right;
                        if (Math.Abs(step) < 0.000001) break;
                        // Separar los extremos no mueve la punta ni la cabeza, solo adapta el tramo corto.
                        end += new DocumentationLayout.Point(step, 0);
                        created.LeaderEndPosition = Unproject(end, 0);
                        _doc.Regenerate();
                        DocumentationService.SetPointPrefix(created, prefix);
                        _doc.Regenerate();
                        measured = CoordinateTextBox(created, false);
                    }
                    DocumentationService.SetPointPrefix(created, prefix);
                    _doc.Regenerate();
                    // The box with the true flag is what the final Free check and _occupied use.
                    // The prefix is set and the document regenerated on both sides of that
                    // measurement.
                    var native = CoordinateTextBox(created, true);
                    DocumentationService.SetPointPrefix(created, prefix);
                    _doc.Regenerate();
                    // Deltas are recorded before the acceptance test, so accepted and rejected
                    // trials both inform later levels in that direction.
                    if (measured.HasValue && native.HasValue)
                    {
                        var box = measured.Value;
                        var nativeBox = native.Value;
                        failedDeltas[deltaKey] = (
                            Shift(box, new(-head.X, -head.Y)),
                            Shift(nativeBox, new(-head.X, -head.Y)),
                            end - head);
                    }
                    // Acceptance requires several things. Both boxes must exist, the content must
                    // be clear, and the native text must be free. The leader must be free and its
                    // arrow leg must not cross the measured text. The arrow must be at least 99%
                    // of natural, and the shoulder at least _offset long.
                    bool accepted = measured.HasValue && native.HasValue
                        && CoordinateContentClear(created) && Free(native.Value)
                        && LeaderFree(gh, head, end)
                        && !DocumentationLayout.SegmentHitsBox(gh, head, measured.Value)
                        && (head - gh).Length >= natural * 0.99
                        && (end - head).Length >= _offset;
                    if (!accepted)
                    {
                        subtransaction.RollBack();
                        continue;
                    }
                    if (skipPlacements > 0)
                    {
                        skipPlacements--;
                        subtransaction.RollBack();
                        continue;
                    }
                    // A prefix that Revit did not keep, compared after trimming, throws instead of
                    // rolling back.
                    if (CoordinateCaptionService.Prefix(created) != prefix.Trim())
                        throw new InvalidOperationException("Revit no conservó el prefijo de coordenadas.");
                    DocumentationService.Mark(created, line);
                    subtransaction.Commit();
                    // The element is recorded under its positive id (text) and negative id
                    // (arrow). Both leader legs and the placement follow, so later placements
                    // avoid it.
                    _occupied[created.Id.Value] = native.Value;
                    _occupied[-created.Id.Value] = bodyBox;
                    GeoSiteLog.Write(
                        "COORD_LAYOUT_ACCEPTED",
                        JsonSerializer.Serialize(new
                        {
                            Acotacion = created.Id.Value,
                            Prefijo = prefix.Trim(),
                            Origen = gh,
                            Cabeza = head,
                            Final = end,
                            Texto = native,
                            Intentos = 1
                        }));
                    _leaders.Add((created.Id.Value, gh, head));
                    _leaders.Add((created.Id.Value, head, end));
                    _generatedCoordinates[created.Id.Value] = new CoordinatePlacement(
                        segment, typeId, line, prefix);
                    report.Created++;
                    return;
                }
            }
        }
        // Reached only when every level and direction failed or was skipped.
        PlaceCrowdedCoordinate(segment, typeId, line, prefix, report);
    }
}
}
