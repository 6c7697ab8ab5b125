/*
 * Lays out annotation in a Revit view: area text notes are placed below or outside a projected
 * polygon, and a crowded coordinate label is repaired by pulling up nearby labels and placing them
 * all again. Every method works on the layout context's shared state: occupied boxes, leaders,
 * generated coordinates and the projected crop outline. Each trial placement runs inside a
 * SubTransaction so a rejected attempt rolls back model changes, and in-memory state is restored
 * from copies where needed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using MelteRio.GeoSite.Models;
using System.IO;
using System.Text.Json;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
        /// <summary>
        /// Takes up to three existing coordinates nearest the new segment's start and tries
        /// removing 2, then 1, then 3 of them, each with two placement alternatives for the new
        /// label. The first combination whose placements all succeed is committed. It gives up
        /// after about eight seconds, or returns false at once when no neighbour is close.
        /// </summary>
        private bool TryRepairCoordinate(Segment segment,long typeId,PropertyLine line,string prefix,Report report)
        {
            var sw=System.Diagnostics.Stopwatch.StartNew();
            // The radius is 30 mm on paper times the view scale. At 1:500 that is 15000 mm,
            // converted to internal units.
            var nearest=_generatedCoordinates
                .Where(p=>p.Value.Segment.A.DistanceTo(segment.A)<UnitUtils.ConvertToInternalUnits(30*_view.Scale,UnitTypeId.Millimeters))
                .OrderBy(p=>p.Value.Segment.A.DistanceTo(segment.A))
                .Select(p=>p.Key)
                .Take(3)
                .ToArray();
            // Counts larger than the number of neighbours found are skipped, so with a single
            // neighbour only the count 1 is tried.
            foreach(var removeCount in new[]{2,1,3}.Where(n=>n<=nearest.Length))
                for(int alternative=0;alternative<2;alternative++)
                {
                    if(sw.Elapsed.TotalSeconds>8)
                        return false;
                    // The SubTransaction rollback restores model elements but not these
                    // dictionaries and lists, so they are copied before any change.
                    var backup=new Dictionary<long,DocumentationLayout.Box>(_occupied);
                    var backupLeaders=_leaders.ToList();
                    var backupCoordinates=new Dictionary<long,CoordinatePlacement>(_generatedCoordinates);
                    var backupCreated=report.Created;
                    // The placements are captured before the loop below deletes them from
                    // _generatedCoordinates.
                    var removed=nearest.Take(removeCount).Select(id=>_generatedCoordinates[id]).ToList();
                    bool committed=false;
                    using var local=new SubTransaction(_doc);
                    local.Start();
                    try
                    {
                        foreach(var id in nearest.Take(removeCount))
                        {
                            RemoveOccupied(id);
                            CoordinateCaptionService.DeleteWithCaption(_doc,new ElementId(id));
                        }
                        // Regenerates so the deleted labels no longer count as obstacles when the
                        // new label is measured.
                        _doc.Regenerate();
                        // The new label is placed first with the chosen alternative. The removed
                        // labels are then placed back farthest first, each with alternative 0. An
                        // InvalidOperationException from any of these calls abandons this
                        // combination.
                        PlaceCoordinate(segment,typeId,line,prefix,report,false,alternative);
                        foreach(var itemToPlace in removed.OrderByDescending(p=>p.Segment.A.DistanceTo(segment.A)))
                            PlaceCoordinate(itemToPlace.Segment,itemToPlace.TypeId,itemToPlace.Line,itemToPlace.Prefix,report,false,0);
                        local.Commit();
                        committed=true;
                        // Whatever the re-placements added to the count, only the one new
                        // coordinate is counted.
                        report.Created=backupCreated+1;
                        GeoSiteLog.Write("COORD_LAYOUT_LOCAL_REPAIR",$"Punto={prefix.Trim()}; recolocados={removeCount}; alternativa={alternative}; escala=1:{_view.Scale}");
                        return true;
                    }
                    catch(InvalidOperationException)
                    {
                        continue;
                    }
                    finally
                    {
                        // Runs after the continue and after any other exception too, so every
                        // failed attempt leaves the model and in-memory state as before.
                        if(!committed)
                        {
                            if(local.GetStatus()==TransactionStatus.Started)local.RollBack();
                            _occupied.Clear();foreach(var pair in backup)_occupied.Add(pair.Key,pair.Value);
                            _leaders.Clear();_leaders.AddRange(backupLeaders);
                            _generatedCoordinates.Clear();foreach(var pair in backupCoordinates)_generatedCoordinates.Add(pair.Key,pair.Value);
                            report.Created=backupCreated;
                        }
                    }
                }
            return false;
        }
        /// <summary>
        /// Removes leaders, rotates the note square to the view axes and measures it. It then tries
        /// up to 30 rows below the polygon's lowest point, each centred on the polygon's horizontal
        /// middle. The first row whose box stays free after the actual move is accepted.
        /// </summary>
        public void PlaceAreaNote(TextNote note,List<DocumentationLayout.Point> polygon,PropertyLine boundary=null)
        {
            note.RemoveLeaders();
            var angle=Math.Atan2(note.BaseDirection.DotProduct(_up),note.BaseDirection.DotProduct(_right));
            // Rotates about the view normal through the note's origin by the negative angle,
            // cancelling any tilt of the text baseline.
            if(Math.Abs(angle)>1e-8)ElementTransformUtils.RotateElement(_doc,note.Id,Line.CreateUnbound(note.Coord,_right.CrossProduct(_up)),-angle);
            _doc.Regenerate();var box=TextBox(note)??throw new InvalidOperationException("No se pudo medir el texto de área.");
            var w=box.Right-box.Left;var h=box.Top-box.Bottom;
            var cx=(polygon.Min(p=>p.X)+polygon.Max(p=>p.X))*.5;var y=polygon.Min(p=>p.Y);
            // gap is 1 mm on paper expressed in model units, so at 1:200 it is 200 mm.
            var gap=UnitUtils.ConvertToInternalUnits(1,UnitTypeId.Millimeters)*_view.Scale;
            for(int step=0;step<30;step++)
            {
                // The first row's top lies 5 gaps below the polygon. Each further row drops by the
                // text height plus 2 gaps.
                var top=y-5*gap-step*(h+2*gap);
                var placed=new DocumentationLayout.Box(cx-w*.5,top-h,cx+w*.5,top);
                if(boundary!=null)
                {
                    // Dividing by gap turns the model distance into paper millimetres. The margin
                    // covers the wider of 60% of the text width or the depth below the polygon,
                    // plus 10 mm. The crop outline is then refreshed from a single-loop crop
                    // shape.
                    PolygonPlanService.EnsureDocumentationMargin(_doc,_view,Math.Max(w*.6,y-placed.Bottom)/gap+10);
                    _doc.Regenerate();
                    if(_crop!=null&&_view.GetCropRegionShapeManager().GetCropShape() is {Count:1} crop)
                    {
                        _crop.Clear();_crop.AddRange(crop[0].Select(c=>Project(c.GetEndPoint(0))));
                    }
                }
                // The box is measured again after the move. If it overlaps, the measured box
                // becomes the reference for the next row's offset, because the note has already
                // moved.
                if(Free(placed,note.Id.Value)){var target=new DocumentationLayout.Point(placed.Left-box.Left,placed.Bottom-box.Bottom);ElementTransformUtils.MoveElement(_doc,note.Id,_right*target.X+_up*target.Y);_doc.Regenerate();if(TextBox(note) is {} moved&&Free(moved,note.Id.Value))return;if(TextBox(note) is {} moved2)box=moved2;}
            }
            // When all 30 rows fail, the crowding is reported and the note is forced so its bottom
            // centre sits on the first row, even if it overlaps.
            Crowded("área");var p=new DocumentationLayout.Point(cx,y-5*gap-h);ElementTransformUtils.MoveElement(_doc,note.Id,Unproject(p,0)-Unproject(new DocumentationLayout.Point((box.Left+box.Right)/2,box.Bottom),0));_doc.Regenerate();
        }
        /// <summary>
        /// Searches for a box outside the polygon's bounds joined by an L-shaped leader: a vertical
        /// leg from the anchor to an elbow, then a horizontal leg to the facing side of the text.
        /// The search runs from nearest to farthest distance, then sides above, below, right and
        /// left, then anchors nearest that side, then lateral shifts. It returns false if the note
        /// cannot be measured or nothing fits.
        /// </summary>
        private bool PlaceExteriorArea(TextNote note,List<DocumentationLayout.Point> polygon,PropertyLine boundary,List<Curve> anchorCurves=null)
        {
            if(TextBox(note) is not {} box)
                return false;
            var w=box.Right-box.Left;
            var h=box.Top-box.Bottom;
            // The margin is half the larger text dimension on paper plus 70 mm.
            var labelRadiusMm=UnitUtils.ConvertFromInternalUnits(Math.Max(w,h)/_view.Scale,UnitTypeId.Millimeters)*.5+70;
            PolygonPlanService.EnsureDocumentationMargin(_doc,_view,labelRadiusMm);
            _doc.Regenerate();
            if(_crop!=null&&_view.GetCropRegionShapeManager().GetCropShape() is {Count:1} crop)
            {
                _crop.Clear();
                _crop.AddRange(crop[0].Select(c=>Project(c.GetEndPoint(0))));
            }
            var left=polygon.Min(p=>p.X);
            var right=polygon.Max(p=>p.X);
            var bottom=polygon.Min(p=>p.Y);
            var top=polygon.Max(p=>p.Y);
            // Without curves or a boundary, the anchors are the polygon's vertices and edge
            // midpoints. Otherwise they are each curve's two ends and its normalized midpoint.
            var anchors=anchorCurves==null&&boundary==null
                ? polygon.SelectMany((p,i)=>new[]{p,new DocumentationLayout.Segment(polygon[i],polygon[(i+1)%polygon.Count]).Middle}).ToList()
                : (anchorCurves??RevitCompatibility.GetBoundary(boundary).SelectMany(loop=>loop).ToList()).SelectMany(curve=>new[]{Project(curve.GetEndPoint(0)),Project(curve.GetEndPoint(1)),Project(curve.Evaluate(.5,true))}).ToList();
            foreach(var multiplier in new double[]{2,4,6,10,16,24,32})
                for(int side=0;side<4;side++)
                    foreach(var anchor in anchors.OrderBy(p=>side switch{0=>-p.Y,1=>p.Y,2=>-p.X,_=>p.X}))
                        foreach(var lateral in new double[]{0,1,-1,2,-2,4,-4})
                        {
                            var delta=_offset*multiplier;
                            var center=side switch
                            {
                                0=>new DocumentationLayout.Point(anchor.X+lateral*w*.55,top+delta+h*.5),
                                1=>new DocumentationLayout.Point(anchor.X+lateral*w*.55,bottom-delta-h*.5),
                                2=>new DocumentationLayout.Point(right+delta+w*.5,anchor.Y+lateral*h*1.5),
                                _=>new DocumentationLayout.Point(left-delta-w*.5,anchor.Y+lateral*h*1.5)
                            };
                            var candidate=new DocumentationLayout.Box(center.X-w*.5,center.Y-h*.5,center.X+w*.5,center.Y+h*.5);
                            if(!Free(candidate,note.Id.Value))continue;
                            // The leader meets the box edge that faces the anchor, at the box's
                            // vertical centre.
                            var coreAnchor=new DocumentationLayout.Point(anchor.X>=center.X?candidate.Right:candidate.Left,center.Y);
                            var elbow=new DocumentationLayout.Point(anchor.X,center.Y);
                            if(!LeaderFree(anchor,elbow,coreAnchor)||DocumentationLayout.SegmentHitsBox(anchor,elbow,candidate.Expand(_gap)))continue;
                            // Legs shorter than _offset are rejected, so every leader has a
                            // visible elbow.
                            if((elbow-anchor).Length<_offset||(coreAnchor-elbow).Length<_offset)continue;
                            using var trial=new SubTransaction(_doc);
                            trial.Start();
                            var targetCenter=new DocumentationLayout.Point((box.Left+box.Right)*.5,(box.Bottom+box.Top)*.5);
                            ElementTransformUtils.MoveElement(_doc,note.Id,Unproject(center,0)-Unproject(targetCenter,0));
                            _doc.Regenerate();
                            if(TextBox(note) is not {} moved||!Free(moved,note.Id.Value))
                            {
                                trial.RollBack();
                                continue;
                            }
                            // After the leader is added, its solved anchor is read back after each
                            // regenerate and the elbow is realigned beneath it. The second pass
                            // uses the anchor as it stands after the first elbow change.
                            var leader=note.AddLeader(anchor.X>=center.X?TextNoteLeaderTypes.TNLT_STRAIGHT_R:TextNoteLeaderTypes.TNLT_STRAIGHT_L);
                            leader.End=Unproject(anchor,0);
                            _doc.Regenerate();
                            var solvedAnchor=Project(leader.Anchor);
                            var solvedElbow=new DocumentationLayout.Point(anchor.X,solvedAnchor.Y);
                            leader.Elbow=Unproject(solvedElbow,0);
                            _doc.Regenerate();
                            solvedAnchor=Project(leader.Anchor);
                            solvedElbow=new DocumentationLayout.Point(anchor.X,solvedAnchor.Y);
                            leader.Elbow=Unproject(solvedElbow,0);
                            _doc.Regenerate();
                            var elbowDisplay=Project(leader.Elbow);
                            var end=Project(leader.End);
                            var anchorDisplay=Project(leader.Anchor);
                            // Rejects the attempt unless the first leg is exactly vertical and the
                            // second exactly horizontal within 1e-6, and the leader crosses no
                            // other leader and not the text box.
                            if(Math.Abs(elbowDisplay.X-end.X)>1e-6||Math.Abs(anchorDisplay.Y-elbowDisplay.Y)>1e-6||!LeaderFree(end,elbowDisplay,anchorDisplay)||DocumentationLayout.SegmentHitsBox(end,elbowDisplay,moved.Expand(_gap)))
                            {
                                trial.RollBack();
                                continue;
                            }
                            if((elbowDisplay-end).Length<_offset||(anchorDisplay-elbowDisplay).Length<_offset){trial.RollBack();continue;}
                            trial.Commit();
                            GeoSiteLog.Write("AREA_EXTERIOR_LAYOUT_ACCEPTED",JsonSerializer.Serialize(new{NoteId=note.Id.Value,Vista=_view.Id.Value,Escala=_view.Scale,End=end,Elbow=elbowDisplay,Anchor=anchorDisplay,Box=moved}));
                            return true;
                        }
            return false;
        }
        /// <summary>
        /// Creates a centre-aligned note at the polygon centroid and places it below the polygon.
        /// It registers the box only after placement, so the occupied map holds the note's final
        /// position.
        /// </summary>
        public void CreateArea(PropertyLine line,List<DocumentationLayout.Point> polygon,string text,ElementId type,Report report)
        {
            var options=new TextNoteOptions(type){HorizontalAlignment=HorizontalTextAlignment.Center};
            var note=TextNote.Create(_doc,_view.Id,Unproject(DocumentationLayout.Centroid(polygon),0),text,options);
            _doc.Regenerate();PlaceAreaNote(note,polygon,line);DocumentationService.Mark(note,line);AddOccupied(note);report.Created++;
        }
    }
}
