/*
 * Places arc labels and bearing tags in a Revit plan view by testing candidate positions in 2D
 * view coordinates against the shared layout state: occupied boxes, leaders, edges and the
 * optional crop. Trial elements are created inside SubTransactions and rolled back when a check
 * fails, so only an accepted placement stays in the document. PlaceArcLabel tries offset notes
 * first, then an orthogonal callout from PlaceArcCallout, then an exterior area, then
 * PlaceCrowdedArc. TryRepairBearing makes room for a bearing tag by deleting and re-placing one to
 * three generated coordinate notes, and restores the layout state if that fails. BuildArcDomains
 * measures the arc text once, rolls it back, and returns every passing position as a solver
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services
{
    /// <summary>
    /// Genera la documentación topográfica directamente en vistas de planos.
    /// </summary>
    public static partial class DocumentationService
    {
        private sealed partial class LayoutContext
        {
            /// <summary>
            /// Places a bearing tag where the only obstacles are one to three previously generated
            /// coordinate notes: it deletes them, creates the tag, then re-places them. measured
            /// and measuredHead describe a tag footprint from an earlier trial; each candidate box
            /// is that footprint translated. Returns true after committing one candidate. Returns
            /// false when no candidate qualifies, when all of the first twelve fail, or when the
            /// 12-second budget runs out.
            /// </summary>
            private bool TryRepairBearing(
                Segment segment,
                FamilySymbol type,
                PropertyLine line,
                Report report,
                string pointNames,
                DocumentationLayout.Box measured,
                DocumentationLayout.Point measuredHead,
                double angle,
                int preferred)
            {
                // a and v are the segment's start and direction in view coordinates; the
                // perpendicular is v rotated a quarter turn counterclockwise and scaled to unit
                // length, so for v=(10,0) it is (0,1).
                var a = Project(segment.A);
                var v = Project(segment.Z) - a;
                var perpendicular = new DocumentationLayout.Point(-v.Y / v.Length, v.X / v.Length);
                var candidates = new List<(
                    DocumentationLayout.Point Head,
                    long[] Coordinates,
                    double Distance,
                    double Centering)>();
                // The nested loops try 50 positions: five offsets in multiples of _offset, five
                // spots along the segment starting from the middle, and the preferred side before
                // the opposite one.
                foreach (double distance in new[] { .5, .75, 1, 1.5, 2 })
                    foreach (double center in new[] { .5, .3, .7, .15, .85 })
                        foreach (int side in new[] { preferred, -preferred })
                        {
                            // For example, with a=(0,0), v=(10,0), center .3, distance 1, side 1
                            // and _offset 2, head is (3,0)+(0,2)=(3,2).
                            var head = a + v * center + perpendicular * (_offset * distance * side);
                            var shift = head - measuredHead;
                            var box = new DocumentationLayout.Box(
                                measured.Left + shift.X,
                                measured.Bottom + shift.Y,
                                measured.Right + shift.X,
                                measured.Top + shift.Y);
                            // The box padded by _gap is used for the edge and collision tests,
                            // while the crop test below uses the unpadded box.
                            var expanded = box.Expand(_gap);
                            // When a crop region exists, all four corners of the box must lie
                            // inside it.
                            if (_crop != null &&
                                !box.Corners.All(p => DocumentationLayout.Contains(_crop, p)))
                                continue;
                            // Crossing a boundary edge can't be repaired by moving coordinates, so
                            // such candidates are dropped before the collisions are gathered.
                            if (_edges.Any(e =>
                                    DocumentationLayout.SegmentHitsBox(e.A, e.B, expanded)))
                                continue;
                            // Gathers the ids of every occupied box the candidate overlaps, using
                            // the absolute value of each key, plus every leader it crosses.
                            // Distinct keeps an element that has both a box and a leader from
                            // being counted twice.
                            var colliding = _occupied
                                .Where(e => expanded.Overlaps(e.Value))
                                .Select(e => Math.Abs(e.Key))
                                .Concat(_leaders
                                    .Where(e => DocumentationLayout.SegmentHitsBox(
                                        e.A, e.B, expanded))
                                    .Select(e => e.Id))
                                .Distinct()
                                .ToArray();
                            // Only spots blocked by one to three generated coordinates qualify. A
                            // free spot, a crowded spot, or one blocked by anything else is
                            // skipped, because only entries in _generatedCoordinates can be
                            // removed and re-placed.
                            if (colliding.Length == 0 || colliding.Length > 3 ||
                                colliding.Any(id => !_generatedCoordinates.ContainsKey(id)))
                                continue;
                            // Centering is the distance from the middle of the segment: .3 gives
                            // .2 and .15 gives .35.
                            candidates.Add((head, colliding, distance, Math.Abs(center - .5)));
                        }
                // The stopwatch covers all attempts together. It is checked only before each
                // attempt starts, so an attempt already running can go past 12 seconds.
                var search = Stopwatch.StartNew();
                // Candidates are ranked by fewest coordinates to move, then the smallest offset,
                // then closeness to the middle, and at most twelve are tried.
                foreach (var candidate in candidates
                             .OrderBy(c => c.Coordinates.Length)
                             .ThenBy(c => c.Distance)
                             .ThenBy(c => c.Centering)
                             .Take(12))
                {
                    if (search.Elapsed.TotalSeconds > 12) return false;
                    // Snapshots of the context collections and the created count let the finally
                    // block undo the in-memory changes that RemoveOccupied, PlaceCoordinate and
                    // the tag box recording make during a failed attempt.
                    var occupiedState = new Dictionary<long, DocumentationLayout.Box>(_occupied);
                    var leaderState = _leaders.ToList();
                    var coordinateState = new Dictionary<long, CoordinatePlacement>(_generatedCoordinates);
                    int createdState = report.Created;
                    // The placement records are read before deletion so that each coordinate can
                    // be recreated with its original segment, type, line and prefix.
                    var coordinates = candidate.Coordinates
                        .Select(id => coordinateState[id]).ToList();
                    bool committed = false;
                    using var subTransaction = new SubTransaction(_doc);
                    try
                    {
                        subTransaction.Start();
                        foreach (long id in candidate.Coordinates)
                        {
                            // The coordinate's occupied entry is cleared together with the
                            // element, so its old footprint no longer blocks the tag.
                            RemoveOccupied(id);
                            CoordinateCaptionService.DeleteWithCaption(
                                _doc,
                                new ElementId(id));
                        }
                        // Regenerating after the deletions lets the tag be created and measured in
                        // a document that no longer contains the removed notes.
                        _doc.Regenerate();
                        var tag = IndependentTag.Create(
                            _doc,
                            type.Id,
                            _view.Id,
                            segment.TagReference,
                            false,
                            TagOrientation.AnyModelDirection,
                            Unproject(candidate.Head));
                        tag.RotationAngle = angle;
                        _doc.Regenerate();
                        // A tag with no measurable box, or one that collides once it is actually
                        // drawn, throws InvalidOperationException. The catch turns that into the
                        // next candidate, and the finally block rolls everything back.
                        if (!(TextBox(tag) is { } tagBox) || !Free(tagBox))
                            throw new InvalidOperationException(
                                "El rumbo no conserva una huella libre.");
                        // The tag's box is recorded before the coordinates are re-placed, so
                        // PlaceCoordinate has to find positions around it.
                        _occupied[tag.Id.Value] = tagBox;
                        foreach (var coordinate in coordinates)
                            PlaceCoordinate(
                                coordinate.Segment,
                                coordinate.TypeId,
                                coordinate.Line,
                                coordinate.Prefix,
                                report,
                                true);
                        Mark(tag, line);
                        subTransaction.Commit();
                        committed = true;
                        // The count is reset from the snapshot rather than incremented. Whatever
                        // the re-placement added is discarded, because the coordinates were only
                        // moved, and the net gain is the single tag.
                        report.Created = createdState + 1;
                        GeoSiteLog.Write(
                            "LAYOUT_LOCAL_REPAIR",
                            $"Rumbo={pointNames}; coordenadas recolocadas=" +
                            $"{string.Join(",", coordinates.Select(p => p.Prefix.Trim()))}; " +
                            $"escala=1:{_view.Scale}");
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    finally
                    {
                        // This runs after a thrown exception, including ones not caught here, and
                        // it also runs when control moves to the next candidate. It rolls back the
                        // document and restores all three collections and the count to their
                        // snapshots.
                        if (!committed)
                        {
                            if (subTransaction.GetStatus() ==
                                TransactionStatus.Started)
                                subTransaction.RollBack();
                            _occupied.Clear();
                            foreach (var state in occupiedState)
                                _occupied.Add(state.Key, state.Value);
                            _leaders.Clear();
                            _leaders.AddRange(leaderState);
                            _generatedCoordinates.Clear();
                            foreach (var state in coordinateState)
                                _generatedCoordinates.Add(state.Key, state.Value);
                            report.Created = createdState;
                        }
                    }
                }
                // Reached when the candidate list is empty or every tried candidate failed.
                return false;
            }
            
            /// <summary>
            /// Adds a text note with the arc's radius, length and central angle. It tries cheaper
            /// positions first and falls back step by step, and each path that places the note
            /// marks it, records its box and adds one to report.Created.
            /// </summary>
            public void PlaceArcLabel(
                Segment segment,
                PropertyLine line,
                ElementId areaType,
                Report report)
            {
                var arc = (Arc)segment.Curve;
                // Reuses the type named "3DS_ARC_2.50 mm" if it exists, and otherwise duplicates
                // the TextNoteType given by areaType under that name. The text size is set to 2.5
                // mm on every call, even for an existing type.
                var type = new FilteredElementCollector(_doc)
                    .OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>()
                    .FirstOrDefault(t => t.Name == "3DS_ARC_2.50 mm") ??
                    (TextNoteType)((TextNoteType)_doc.GetElement(areaType))
                    .Duplicate("3DS_ARC_2.50 mm");
                type.get_Parameter(BuiltInParameter.TEXT_SIZE)
                    .Set(UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters));
                // Δ is the central angle L/R converted to degrees; the ratio has no units, so
                // internal units can be used. For example, R 20 m and L 10 m give 0.5 rad, which
                // is Δ 28.6479°.
                string text = $"R {UnitUtils.ConvertFromInternalUnits(arc.Radius, UnitTypeId.Meters):F3} m · " +
                              $"L {UnitUtils.ConvertFromInternalUnits(arc.Length, UnitTypeId.Meters):F3} m\n" +
                              $"Δ {arc.Length / arc.Radius * 180.0 / Math.PI:F4}°";
                // There are 24 direct trials: four offsets, three normalized arc parameters
                // starting from the middle, and both sides of the arc.
                foreach (double offset in new[] { .5, 1, 1.5, 2 })
                    foreach (double parameter in new[] { .5, .3, .7 })
                        foreach (int side in new[] { 1, -1 })
                        {
                            using var test = new SubTransaction(_doc);
                            test.Start();
                            // The arc tangent is projected onto the view's right and up axes, and
                            // n is that 2D tangent turned a quarter turn, so the note is pushed
                            // sideways off the arc.
                            var midpoint = Project(arc.Evaluate(parameter, true));
                            var tangent = arc.ComputeDerivatives(parameter, true).BasisX.Normalize();
                            var t = new DocumentationLayout.Point(
                                tangent.DotProduct(_right),
                                tangent.DotProduct(_up));
                            var n = new DocumentationLayout.Point(-t.Y, t.X);
                            var note = TextNote.Create(_doc, _view.Id, Unproject(midpoint + n * (_offset * offset * side)), text,
                                new TextNoteOptions(type.Id) { HorizontalAlignment = HorizontalTextAlignment.Center });
                            _doc.Regenerate();
                            // The note must have a free box, and the straight line from the arc
                            // point to the note's insertion point must be clear, although no
                            // leader is actually drawn.
                            if (TextBox(note) is { } box && Free(box) &&
                                LeaderFree(midpoint, Project(note.Coord), Project(note.Coord)))
                            {
                                Mark(note, line);
                                test.Commit();
                                _occupied[note.Id.Value] = box;
                                report.Created++;
                                return;
                            }
                            test.RollBack();
                        }
                // Fallback path: the note starts at the arc's midpoint, and PlaceArcCallout moves
                // it only if it finds a clear callout position. PlaceExteriorArea is tried only if
                // the callout fails, because of short-circuiting.
                using (var transaction = new SubTransaction(_doc))
                {
                    transaction.Start();
                    var note = TextNote.Create(_doc, _view.Id, Unproject(Project(arc.Evaluate(.5, true))), text,
                        new TextNoteOptions(type.Id) { HorizontalAlignment = HorizontalTextAlignment.Center });
                    _doc.Regenerate();
                    // PlaceArcCallout commits its own nested SubTransactions, but the RollBack
                    // below still undoes them when this outer transaction isn't committed.
                    if (PlaceArcCallout(note, arc) ||
                        PlaceExteriorArea(
                            note,
                            _edges.Select(e => e.A).ToList(),
                            line,
                            new[] { arc }.Cast<Curve>().ToList()))
                    {
                        Mark(note, line);
                        transaction.Commit();
                        AddOccupied(note);
                        report.Created++;
                        return;
                    }
                    transaction.RollBack();
                }
                // Last resort, reached when no offset, callout or exterior position fit.
                PlaceCrowdedArc(arc, type, line, text, report);
            }
            
            /// <summary>
            /// Moves an existing note so that an orthogonal leader runs from a point on the arc:
            /// first a vertical leg to an elbow, then a horizontal leg to the text anchor. Returns
            /// true once one arrangement is committed. Otherwise returns false, with the note back
            /// at its starting position.
            /// </summary>
            private bool PlaceArcCallout(TextNote note, Arc arc)
            {
                if (!(TextBox(note) is { } data)) return false;
                // head is the centre of the note's current box; the candidate boxes are built
                // around a target centre using the same width and height.
                var head = new DocumentationLayout.Point(
                    (data.Left + data.Right) * .5,
                    (data.Bottom + data.Top) * .5);
                double width = data.Right - data.Left;
                double height = data.Top - data.Bottom;
                // Side 1 uses a left-attached straight leader and side -1 a right-attached one,
                // and the horizontal leg's direction (leaderSide) is paired with each.
                foreach (int leaderSide in new[] { 1, -1 })
                {
                    var type = leaderSide > 0
                        ? TextNoteLeaderTypes.TNLT_STRAIGHT_L
                        : TextNoteLeaderTypes.TNLT_STRAIGHT_R;
                    Leader probe;
                    DocumentationLayout.Point anchor;
                    // A throwaway leader reveals where the anchor sits relative to the box centre.
                    // Rolling it back leaves the note unchanged.
                    using (var transaction = new SubTransaction(_doc))
                    {
                        transaction.Start();
                        probe = note.AddLeader(type);
                        _doc.Regenerate();
                        anchor = Project(probe.Anchor) - head;
                        transaction.RollBack();
                    }
                    // For each leader type this tries 9 arc parameters × 11 vertical extensions ×
                    // 2 directions × 10 horizontal lengths, which is 1,980 geometric checks before
                    // any element is moved.
                    foreach (double parameter in new[] { .5, .25, .75, .1, .9,
                                                         .05, .95, .35, .65 })
                        foreach (double extension in new[] { 0, 1, 2, 3,
                                                             4, 6, 8, 12,
                                                             16, 24, 32 })
                            foreach (int side in new[] { 1, -1 })
                                foreach (double bar in new[] { 1, 2, 3,
                                                              4, 6, 8,
                                                              12, 16,
                                                              24, 32 })
                                {
                                    // The elbow sits straight above or below the arc point, and
                                    // the end sits horizontally from the elbow by bar multiples of
                                    // _offset.
                                    var arcPoint = Project(arc.Evaluate(parameter, true));
                                    var elbow = arcPoint +
                                        new DocumentationLayout.Point(0, _offset * extension * side);
                                    var end = elbow +
                                        new DocumentationLayout.Point(
                                            _offset * bar * leaderSide,
                                            0);
                                    // Subtracting the anchor offset gives the box centre that puts
                                    // the anchor on end. For example, with end (13,7) and a probed
                                    // anchor offset of (-4,0), the centre is (17,7).
                                    var target = end - anchor;
                                    var box = new DocumentationLayout.Box(
                                        target.X - width * .5,
                                        target.Y - height * .5,
                                        target.X + width * .5,
                                        target.Y + height * .5);
                                    // The box is checked with the note's own id passed to Free,
                                    // the whole leader path must be clear, and the vertical leg
                                    // must not cross the padded box.
                                    if (!Free(box, note.Id.Value) ||
                                        !LeaderFree(arcPoint, elbow, end) ||
                                        DocumentationLayout.SegmentHitsBox(
                                            arcPoint,
                                            elbow,
                                            box.Expand(_gap)))
                                        continue;
                                    using var transaction = new SubTransaction(_doc);
                                    transaction.Start();
                                    // The move is the difference between the target and the
                                    // current centre. Each failed attempt is rolled back, so head
                                    // stays the true centre for the next candidate.
                                    ElementTransformUtils.MoveElement(
                                        _doc,
                                        note.Id,
                                        Unproject(target) - Unproject(head));
                                    _doc.Regenerate();
                                    // The moved note is measured again, because the drawn box can
                                    // differ from the predicted one.
                                    if (!(TextBox(note) is { } noteData) ||
                                        !Free(noteData, note.Id.Value))
                                    {
                                        transaction.RollBack();
                                        continue;
                                    }
                                    // The leader is added after the move; its end is pinned to the
                                    // arc, and then the elbow is placed at the arc's X and the
                                    // real anchor's Y to make both legs axis-aligned.
                                    var leader = note.AddLeader(type);
                                    leader.End = Unproject(arcPoint);
                                    _doc.Regenerate();
                                    var actualAnchor = Project(leader.Anchor);
                                    var actualElbow = new DocumentationLayout.Point(
                                        arcPoint.X,
                                        actualAnchor.Y);
                                    leader.Elbow = Unproject(actualElbow);
                                    _doc.Regenerate();
                                    // The positions are read back after regeneration, because
                                    // Revit may adjust the elbow or the anchor. The test then
                                    // requires both legs to stay axis-aligned within 1e-6, the
                                    // path to be clear, and the horizontal leg to be at least
                                    // _offset long.
                                    actualElbow = Project(leader.Elbow);
                                    actualAnchor = Project(leader.Anchor);
                                    if (Math.Abs(actualElbow.X - arcPoint.X) < 1e-6 &&
                                        Math.Abs(actualAnchor.Y - actualElbow.Y) < 1e-6 &&
                                        LeaderFree(arcPoint, actualElbow, actualAnchor) &&
                                        !DocumentationLayout.SegmentHitsBox(
                                            arcPoint,
                                            actualElbow,
                                            noteData.Expand(_gap)) &&
                                        (actualAnchor - actualElbow).Length >= _offset)
                                    {
                                        transaction.Commit();
                                        GeoSiteLog.Write(
                                            "ARC_ORTHOGONAL_CALLOUT",
                                            System.Text.Json.JsonSerializer.Serialize(new
                                            {
                                                ViewId = _view.Id.Value,
                                                Scale = _view.Scale,
                                                Arc = arcPoint,
                                                Elbow = actualElbow,
                                                Text = actualAnchor,
                                                TextBox = noteData
                                            }));
                                        return true;
                                    }
                                    transaction.RollBack();
                                }
                }
                // Every candidate either failed a check or was rolled back, so the note ends at
                // its original position.
                return false;
            }
            
            /// <summary>
            /// Formats the same radius, length and central-angle text that PlaceArcLabel builds
            /// inline.
            /// </summary>
            private static string ArcText(Arc arc)
            {
                return $"R {UnitUtils.ConvertFromInternalUnits(arc.Radius, UnitTypeId.Meters):F3} m · " +
                    $"L {UnitUtils.ConvertFromInternalUnits(arc.Length, UnitTypeId.Meters):F3} m\n" +
                    $"Δ {arc.Length / arc.Radius * 180.0 / Math.PI:F4}°";
            }
            
            /// <summary>
            /// Lists every clear placement for the arc label as a solver candidate without leaving
            /// any element in the document. Single requires exactly one TextNoteType named
            /// "3DS_ARC_2.50 mm" and throws if there is none or more than one; this method never
            /// creates it.
            /// </summary>
            private List<AnnotationPlacementSolver.Candidate<JointTarget>> BuildArcDomains(
                PropertyLine line,
                Segment segment)
            {
                var arc = (Arc)segment.Curve;
                var results = new List<AnnotationPlacementSolver.Candidate<JointTarget>>();
                var type = new FilteredElementCollector(_doc)
                    .OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>()
                    .Single(t => t.Name == "3DS_ARC_2.50 mm");
                var leaderHeads = new Dictionary<int, DocumentationLayout.Point>();
                DocumentationLayout.Point measuredHead = default;
                DocumentationLayout.Box measured = default;
                // Shift translates the measured footprint so that its insertion point lands on
                // head. It reads measured and measuredHead, so it is meaningful only after the
                // measuring block below has set them.
                DocumentationLayout.Box Shift(DocumentationLayout.Point head)
                {
                    var p = head - measuredHead;
                    return new DocumentationLayout.Box(
                        measured.Left + p.X,
                        measured.Bottom + p.Y,
                        measured.Right + p.X,
                        measured.Top + p.Y);
                }
                // The note is created at the arc's midpoint only to measure its box and leader
                // anchors. Every SubTransaction here is rolled back, and any non-measurable text
                // throws InvalidOperationException.
                using (var measure = new SubTransaction(_doc))
                {
                    measure.Start();
                    var note = TextNote.Create(
                        _doc,
                        _view.Id,
                        arc.Evaluate(.5, true),
                        ArcText(arc),
                        new TextNoteOptions(type.Id)
                        {
                            HorizontalAlignment = HorizontalTextAlignment.Center
                        });
                    _doc.Regenerate();
                    if (!(TextBox(note) is { } measuredData))
                        throw new InvalidOperationException(
                            "No hay espacio medible para los datos del arco.");
                    measured = measuredData;
                    // The reference point here is the note's insertion point, whereas
                    // PlaceArcCallout measures from the box centre.
                    measuredHead = Project(note.Coord);
                    // leaderHeads stores, for each side, the anchor offset from the insertion
                    // point, using the same side-to-leader-type pairing as PlaceArcCallout.
                    foreach (int side in new[] { 1, -1 })
                        using (var leaderTest = new SubTransaction(_doc))
                        {
                            leaderTest.Start();
                            var leader = note.AddLeader(
                                side > 0
                                    ? TextNoteLeaderTypes.TNLT_STRAIGHT_L
                                    : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                            _doc.Regenerate();
                            leaderHeads[side] = Project(leader.Anchor) - measuredHead;
                            leaderTest.RollBack();
                        }
                    measure.RollBack();
                }
                // The same nine arc parameters as the callout search are used, each giving a
                // direct-offset family and an orthogonal-leader family of candidates.
                foreach (double parameter in new[] { .5, .25, .75, .1, .9,
                                                     .05, .95, .35, .65 })
                {
                    var point = Project(arc.Evaluate(parameter, true));
                    var tangent = arc.ComputeDerivatives(parameter, true).BasisX.Normalize();
                    var t = new DocumentationLayout.Point(
                        tangent.DotProduct(_right),
                        tangent.DotProduct(_up));
                    var normal = new DocumentationLayout.Point(-t.Y, t.X);
                    // Direct candidates: 4 offsets × 2 sides along the projected normal, with a
                    // straight leader from the arc point to the head.
                    foreach (double distance in new[] { .5, 1, 1.5, 2 })
                        foreach (int side in new[] { 1, -1 })
                        {
                            var head = point + normal * (_offset * distance * side);
                            var data = Shift(head);
                            // A candidate is kept only if its translated box is free and its
                            // straight leader line is clear.
                            if (!Free(data) || !LeaderFree(point, head, head))
                                continue;
                            results.Add(new AnnotationPlacementSolver.Candidate<JointTarget>(
                                new JointTarget(
                                    line,
                                    segment,
                                    "",
                                    false,
                                    default,
                                    point,
                                    head,
                                    0,
                                    false,
                                    null,
                                    true,
                                    0),
                                data,
                                new List<(DocumentationLayout.Point, DocumentationLayout.Point)>
                                {
                                    (point, head)
                                },
                                _offset * distance));
                        }
                    // Orthogonal candidates: 2 leader types × 2 vertical directions × 11
                    // extensions × 10 bar lengths, which is 440 per parameter.
                    foreach (int leaderSide in new[] { 1, -1 })
                        foreach (int side in new[] { 1, -1 })
                            foreach (double extension in new[] { 0, 1, 2, 3,
                                                                 4, 6, 8,
                                                                 12, 16,
                                                                 24, 32 })
                                foreach (double bar in new[] { 1, 2, 3,
                                                              4, 6, 8,
                                                              12, 16,
                                                              24, 32 })
                                {
                                    var elbow = point + new DocumentationLayout.Point(
                                        0,
                                        _offset * extension * side);
                                    var end = elbow + new DocumentationLayout.Point(
                                        _offset * bar * leaderSide,
                                        0);
                                    // The package head is chosen so that the measured anchor lands
                                    // on end, mirroring target in PlaceArcCallout but relative to
                                    // the insertion point.
                                    var packageHead = end - leaderHeads[leaderSide];
                                    var data = Shift(packageHead);
                                    // Candidates are rejected on a busy box, a blocked leader
                                    // path, or a vertical leg crossing the padded box.
                                    if (!Free(data) ||
                                        !LeaderFree(point, elbow, end) ||
                                        DocumentationLayout.SegmentHitsBox(
                                            point, elbow, data.Expand(_gap)))
                                        continue;
                                    // The last argument is _offset × (extension + bar + 8). The
                                    // cheapest elbow candidate (0, 1) gives 9 × _offset, above
                                    // every direct candidate's 0.5–2 × _offset.
                                    results.Add(new AnnotationPlacementSolver.Candidate<JointTarget>(
                                        new JointTarget(
                                            line,
                                            segment,
                                            "",
                                            false,
                                            elbow,
                                            point,
                                            packageHead,
                                            0,
                                            true,
                                            null,
                                            true,
                                            leaderSide),
                                        data,
                                        new List<(DocumentationLayout.Point, DocumentationLayout.Point)>
                                        {
                                            (point, elbow),
                                            (elbow, end)
                                        },
                                        _offset * (extension + bar + 8)));
                                }
                }
                // The list can be empty when no position passes the checks.
                return results;
            }
        }
    }
}
