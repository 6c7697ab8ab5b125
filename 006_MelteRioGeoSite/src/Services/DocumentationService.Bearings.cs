/*
 * Places, compacts and reroutes bearing tags for property line segments in a Revit view, using the
 * layout context's shared state. _occupied maps tag ids to measured text boxes and _leaders holds
 * leader edges as (id, from, to) tuples. SimplifyBearingLeaders and TightenBearings test
 * candidates against them directly, and each method here updates them when it commits. Every edit
 * runs in a SubTransaction, is regenerated and re-measured, and is rolled back when Revit's result
 * differs from the prediction. PlaceBearing falls back from in-line positions to a leadered
 * callout and then to the crowded placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Point = MelteRio.GeoSite.Services.DocumentationLayout.Point;
using Box = MelteRio.GeoSite.Services.DocumentationLayout.Box;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
        /// <summary>
        /// Reroutes free-ended leaders of visible tags through the first candidate route that
        /// passes collision checks and that Revit applies exactly. Returns how many tags were
        /// changed.
        /// </summary>
        public int SimplifyBearingLeaders(List<PropertyLine> lines)
        {
            int simplified = 0;
            foreach(IndependentTag tag in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Where(t=>t.IsTagVisibleInView(_view)).ToList())
            {
                var reference = tag.GetTaggedReferences().FirstOrDefault();
                // Only tags with a reference, a leader and a Free end condition are handled,
                // because the route is built from a free leader end.
                if(reference==null||!tag.HasLeader||tag.LeaderEndCondition!=LeaderEndCondition.Free) continue;
                var head=tag.TagHeadPosition;
                var start=Project(tag.GetLeaderEnd(reference));
                var armBox=CalloutTextBox(tag);
                // The tag's own edges and box are removed before testing routes so that they do
                // not block themselves. The old edges are kept so they can be restored if no route
                // is accepted.
                var oldEdges=_leaders.Where(p=>p.Id==tag.Id.Value).ToList();
                _leaders.RemoveAll(p=>p.Id==tag.Id.Value);
                _occupied.Remove(tag.Id.Value);
                bool accepted=false;
                foreach(var route in BearingLeaderRoutes.Candidates(start,armBox,_gap*0.15))
                {
                    // The first segment, from the leader end to the bend, must also stay out of
                    // the tag's own text box.
                    bool free=LeaderFree(start,route.Bend,route.Attachment)&&!DocumentationLayout.SegmentHitsBox(start,route.Bend,armBox);
                    if(!free)continue;
                    using var transaction=new SubTransaction(_doc);
                    transaction.Start();
                    if(!RevitCompatibility.TrySetLeaderStart(tag,reference,Unproject(route.Attachment,0))){transaction.RollBack();continue;}
                    tag.SetLeaderElbow(reference,Unproject(route.Bend,0));
                    _doc.Regenerate();
                    var verified=CalloutTextBox(tag);
                    // Accepts the route only if the head stays put, the elbow and leader start
                    // land on the route within 1e-7, and the text box is unchanged within 1e-6.
                    // Otherwise the change is rolled back and the next route is tried.
                    if(tag.TagHeadPosition.DistanceTo(head)>1e-7
                        ||(Project(tag.GetLeaderElbow(reference))-route.Bend).Length>1e-7
                        ||(Project(RevitCompatibility.LeaderStart(tag,reference))-route.Attachment).Length>1e-7
                        ||Math.Abs(armBox.Left-verified.Left)>1e-6||Math.Abs(armBox.Right-verified.Right)>1e-6
                        ||Math.Abs(armBox.Top-verified.Top)>1e-6||Math.Abs(armBox.Bottom-verified.Bottom)>1e-6)
                    {transaction.RollBack();continue;}
                    transaction.Commit();
                    _leaders.Add((tag.Id.Value,start,route.Bend));
                    _leaders.Add((tag.Id.Value,route.Bend,route.Attachment));
                    accepted=true;simplified++;
                    GeoSiteLog.Write("BEARING_LEADER_SIMPLIFIED",JsonSerializer.Serialize(new{Tag=tag.Id.Value,RevitDiagonal=route.Diagonal,Start=start,Bend=route.Bend,Attachment=route.Attachment,Horizontal=true}));
                    break;
                }
                // The box is re-registered whether or not a route was accepted, because it was
                // removed from _occupied above.
                _occupied[tag.Id.Value]=armBox;
                if(!accepted)_leaders.AddRange(oldEdges);
            }
            return simplified;
        }
        /// <summary>
        /// Moves each bearing tag straight toward its segment line until the nearest corner of its
        /// rotated text frame is 1.1 mm on paper from the line. The move is made only if the new
        /// footprint stays clear and Revit's result matches it.
        /// </summary>
        public void TightenBearings(List<PropertyLine> lines)
        {
            Box Bounds(Point[] points)=>new(points.Min(p=>p.X),points.Min(p=>p.Y),points.Max(p=>p.X),points.Max(p=>p.Y));
            // Paper sizes times the view scale give model lengths. At 1:200 the clearance is 220
            // mm of model length and the tolerance is 10 mm.
            double clearance=UnitUtils.ConvertToInternalUnits(1.1,UnitTypeId.Millimeters)*_view.Scale;
            double tolerance=UnitUtils.ConvertToInternalUnits(0.05,UnitTypeId.Millimeters)*_view.Scale;
            bool Fits(Box actual,Box expected)=>Math.Abs(actual.Left-expected.Left)<=tolerance&&Math.Abs(actual.Right-expected.Right)<=tolerance
                &&Math.Abs(actual.Bottom-expected.Bottom)<=tolerance&&Math.Abs(actual.Top-expected.Top)<=tolerance;
            foreach(var tag in new FilteredElementCollector(_doc,_view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Where(t=>t.IsTagVisibleInView(_view)).ToList())
            {
                var tagged=tag.GetTaggedReferences().FirstOrDefault();
                var segment=tagged==null?null:_segments.FirstOrDefault(s=>s.TagReference?.EqualTo(tagged)==true);
                if(segment==null)continue;
                var center=Project(tag.TagHeadPosition);
                double angle=tag.RotationAngle;
                var measured=TextBox(tag);
                if(measured==null)continue;
                var exact=measured.Value;
                // The measured box is axis aligned around rotated text. Its sides are W = w·cos +
                // h·sin and H = w·sin + h·cos. Example at 30°: text 10×2 gives W = 9.66 and H =
                // 6.73, and with det = 0.5 the formulas below recover w = 10 and h = 2.
                double cos=Math.Abs(Math.Cos(angle)),sin=Math.Abs(Math.Sin(angle)),det=cos*cos-sin*sin;
                // Near 45° det approaches zero and the unrotated size cannot be recovered, so such
                // tags are left alone.
                if(Math.Abs(det)<.05)continue;
                double width=((exact.Right-exact.Left)*cos-(exact.Top-exact.Bottom)*sin)/det;
                double height=((exact.Top-exact.Bottom)*cos-(exact.Right-exact.Left)*sin)/det;
                if(width<=0||height<=0)continue;
                // Converts the box center into the tag's unrotated frame relative to the head, so
                // the frame can be rotated again around any new head position.
                var centerOffset=RotateVector(new Point((exact.Left+exact.Right)*.5,(exact.Bottom+exact.Top)*.5)-center,-angle);
                var flat=new Box(centerOffset.X-width*.5,centerOffset.Y-height*.5,centerOffset.X+width*.5,centerOffset.Y+height*.5);
                Point[] Rotated(Point origin)=>new[]{new Point(flat.Left,flat.Bottom),new Point(flat.Right,flat.Bottom),new Point(flat.Right,flat.Top),new Point(flat.Left,flat.Top)}.Select(p=>origin+RotateVector(p,angle)).ToArray();
                var bounds=Bounds(Rotated(center));
                // Rebuilding the footprint from the recovered frame must reproduce Revit's box
                // within tolerance, or the frame is not trusted.
                if(!Fits(exact,bounds))
                {GeoSiteLog.Write("BEARING_COMPACT_FRAME_SKIPPED",$"Tag={tag.Id.Value}; native footprint could not be verified");continue;}
                // The sign picks the side of the line where the tag's corners lie on average.
                // Distances are measured to the infinite line through A and Z.
                var a=Project(segment.A);var z=Project(segment.Z);var normal=new Point(-(z-a).Y/(z-a).Length,(z-a).X/(z-a).Length);int sign=(Rotated(center).Average(p=>(p.X-a.X)*normal.X+(p.Y-a.Y)*normal.Y)>=0?1:-1);
                // Tags already at or inside the clearance plus tolerance are not moved, so tags
                // are only pulled closer and never pushed away.
                double currentGap=Rotated(center).Min(p=>sign*((p.X-a.X)*normal.X+(p.Y-a.Y)*normal.Y));if(currentGap<=clearance+tolerance)continue;
                // Shifts the head along the normal by clearance minus gap. A corner 5 units away
                // with a clearance of 2 moves the head 3 units toward the line.
                var head=center+normal*((clearance-currentGap)*sign);var polygon=Rotated(head);if(_crop!=null&&!polygon.All(p=>DocumentationLayout.Contains(_crop,p)))continue;
                if(_occupied.Where(o=>o.Key!=tag.Id.Value).Any(o=>o.Value.Intersects(Bounds(polygon))||LineBoundaryClearance.Hits(Bounds(polygon),o.Value,0)))continue;
                if(_edges.Any(e=>DocumentationLayout.Hits(polygon,e.A,e.B))||_leaders.Any(e=>DocumentationLayout.Hits(polygon,e.A,e.B)))continue;
                using var transaction=new SubTransaction(_doc);transaction.Start();
                tag.TagHeadPosition=Unproject(head,0);_doc.Regenerate();
                var actual=TextBox(tag);
                if(actual==null||!Fits(actual.Value,Bounds(polygon))){transaction.RollBack();continue;}
                transaction.Commit();_occupied[tag.Id.Value]=actual.Value;
                GeoSiteLog.Write("BEARING_COMPACT_ACCEPTED",$"Tag={tag.Id.Value}; scale={_view.Scale}; beforePaperMm={UnitUtils.ConvertFromInternalUnits(currentGap/_view.Scale,UnitTypeId.Millimeters):F3}; afterPaperMm=1.100");
            }
        }
        /// <summary>
        /// Creates a rotated bearing tag without a leader beside the segment and tries 50
        /// positions: 5 offset multipliers × 5 fractions along the segment × 2 sides. If none fits,
        /// it tries a callout and then the crowded placement.
        /// </summary>
        public void PlaceBearing(Segment segment,FamilySymbol type,PropertyLine line,Report report,string pointNames)
        {
            var start=Project(segment.A);var end=Project(segment.Z);var d=end-start;
            var normal=new Point(-d.Y/d.Length,d.X/d.Length);
            // The preferred side is above for mostly horizontal segments and to the left for
            // mostly vertical ones. For d = (1,0) the normal is (0,1) and side = 1. For d = (0,1)
            // the normal is (-1,0) and side = 1. Ties follow the horizontal rule.
            int side=Math.Abs(d.Y)>Math.Abs(d.X)?(normal.X<0?1:-1):(normal.Y>0?1:-1);
            using var transaction=new SubTransaction(_doc);transaction.Start();
            var point=start+d*.5+normal*(_offset*.5*side);
            var tag=IndependentTag.Create(_doc,type.Id,_view.Id,segment.TagReference,false,TagOrientation.AnyModelDirection,Unproject(point,0));
            double angle=Math.Atan2(d.Y,d.X);
            // Example: d = (-1,0) gives atan2 = π, which folds to 0.
            if(angle>Math.PI/2)angle-=Math.PI;if(angle<-Math.PI/2)angle+=Math.PI;              // easier to read, identical line
            tag.RotationAngle=angle;_doc.Regenerate();
            // A failed measurement removes the new tag and stops the whole placement with an
            // exception.
            var measured=TextBox(tag);if(measured==null){transaction.RollBack();throw new InvalidOperationException("Revit no pudo medir la etiqueta de rumbo.");}
            var baseBox=measured.Value;var baseHead=Project(tag.TagHeadPosition);int candidates=0;
            foreach(double multiplier in new[]{.5,.75,1,1.5,2})
            foreach(double position in new[]{.5,.3,.7,.15,.85})
            foreach(int sidePref in new[]{side,-side})
            {
                candidates++;
                var candidate=start+d*position+normal*(_offset*multiplier*sidePref);
                // The box is predicted by translating the first measurement, because moving the
                // head does not change the rotation. This lets Revit be skipped for candidates
                // that are already blocked.
                var delta=candidate-baseHead;var box=new Box(baseBox.Left+delta.X,baseBox.Bottom+delta.Y,baseBox.Right+delta.X,baseBox.Top+delta.Y);
                if(!Free(box))continue;
                tag.TagHeadPosition=Unproject(candidate,0);_doc.Regenerate();
                measured=TextBox(tag);if(measured==null||!Free(measured.Value))continue;
                Mark(tag,line);
                transaction.Commit();_occupied[tag.Id.Value]=measured.Value;report.Created++;
                GeoSiteLog.Write("BEARING_LAYOUT_ACCEPTED",$"Id={tag.Id.Value}; boundary={line.Id.Value}; candidates={candidates}");
                return;
            }
            // Rolling back removes the tag created above before the fallbacks create their own.
            transaction.RollBack();
            if(TryCalloutBearing(segment,type,line,report,pointNames))return;
            PlaceCrowdedBearing(segment,type,line,report,pointNames);
        }

        /// <summary>
        /// Creates a horizontal tag with a free leader from a point on the curve, through an elbow,
        /// to the head. It searches up to 4480 combinations of fraction, arm length, gap, direction
        /// and side, and returns false after rolling back if none fits.
        /// </summary>
        private bool TryCalloutBearing(Segment segment,FamilySymbol type,PropertyLine line,Report report,string pointNames)
        {
            var mid=Project(segment.Curve.Evaluate(.5,true));
            using var transaction=new SubTransaction(_doc);transaction.Start();
            var tag=IndependentTag.Create(_doc,type.Id,_view.Id,segment.TagReference,true,TagOrientation.Horizontal,Unproject(mid,0));
            tag.LeaderEndCondition=LeaderEndCondition.Free;
            _doc.Regenerate();
            var measured=TextBox(tag);if(measured==null){transaction.RollBack();return false;}
            var head=Project(tag.TagHeadPosition);
            foreach(bool diagonalArm in new[]{false,true})
            foreach(double multiplier in new[]{.5,.25,.75,.1,.9,.05,.95})
            foreach(double multiplierArm in new[]{1,2,3,4,6,8,12,16,24,32})
            foreach(double multiplierGap in new[]{1,2,3,4,6,8,12,16})
            foreach(int extending in new[]{0,1})
            foreach(int sideHead in new[]{1,-1})
            foreach(int sideArm in new[]{1,-1})
            {
                mid=Project(segment.Curve.Evaluate(multiplier,true));
                // With extending 0 the elbow sits above or below the line point and the head is
                // pushed sideways. Example with sideHead 1 and sideArm -1 and no diagonal: the
                // elbow is directly above and the head is to its left.
                var arm=extending==0
                    ? new Point(diagonalArm?_offset*multiplierArm*sideArm:0,_offset*multiplierArm*sideHead)
                    : new Point(_offset*multiplierArm*sideHead,diagonalArm?_offset*multiplierArm*sideArm:0);
                var a=mid+arm;
                // Half the tag's width (or half its height when extending is 1) keeps the text box
                // clear of the elbow, plus _gap and a growing margin.
                double measuredExtent=extending==0?(measured.Value.Right-measured.Value.Left)/2:(measured.Value.Top-measured.Value.Bottom)/2;
                var z=a+(extending==0?new Point((measuredExtent+_gap+_offset*multiplierGap)*sideArm,0):new Point(0,(measuredExtent+_gap+_offset*multiplierGap)*sideArm));
                var candidateHead=z;
                var delta=candidateHead-head;
                var bounds=new Box(measured.Value.Left+delta.X,measured.Value.Bottom+delta.Y,measured.Value.Right+delta.X,measured.Value.Top+delta.Y);
                if(!Free(bounds)||!LeaderFree(mid,a,z))continue;
                tag.TagHeadPosition=Unproject(candidateHead,0);_doc.Regenerate();
                var placed=TextBox(tag);if(placed==null||!Free(placed.Value))continue;
                tag.HasLeader=true;
                tag.LeaderEndCondition=LeaderEndCondition.Free;
                tag.SetLeaderEnd(segment.TagReference,Unproject(mid,0));
                tag.SetLeaderElbow(segment.TagReference,Unproject(a,0));
                _doc.Regenerate();
                var endAxes=Project(tag.GetLeaderEnd(segment.TagReference));
                var elbowAxes=Project(tag.GetLeaderElbow(segment.TagReference));
                // The leader end and elbow must land where they were set within 1e-6, and the
                // leader must still be clear, before the candidate is accepted.
                if((endAxes-mid).Length>1e-6||(elbowAxes-a).Length>1e-6||!LeaderFree(endAxes,elbowAxes,z))continue;
                placed=TextBox(tag);if(placed==null||!Free(placed.Value))continue;
                Mark(tag,line);transaction.Commit();_occupied[tag.Id.Value]=placed.Value;
                _leaders.Add((tag.Id.Value,endAxes,elbowAxes));
                _leaders.Add((tag.Id.Value,elbowAxes,z));
                report.Created++;GeoSiteLog.Write("BEARING_CALLOUT_ACCEPTED",$"Rumbo={pointNames}; Id={tag.Id.Value}; escala=1:{_view.Scale}; fraction={multiplier}; diagonal={diagonalArm}");return true;
            }
            transaction.RollBack();return false;
        }
    }
}
