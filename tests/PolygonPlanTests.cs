/*
 * Checks that a polygon plan created for one lot shows only that lot's property line. It also
 * checks that filters applied again later keep out lots drawn after the plan. Draw adds more
 * copies of the test lot, shifted east, as separate property lines. The plan needs a level and a
 * floor plan view type to exist in the document first.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

public class PolygonPlanTests
{
    static PropertyLine Draw(Document doc, double shift)
    {
        var points = PropertyLineTests.Lot();
        // Arc centres are shifted along with the vertices, so every arc keeps the same shape
        // relative to its endpoints.
        foreach (var p in points) { p.EastingMeters += shift; if (p.OutgoingArc is { } arc) arc.CenterEastingMeters += shift; }
        using var tx = new Transaction(doc, "lot");
        tx.Start();
        var line = PropertyLineService.CreateFromAbsoluteSharedCoordinates(doc, points, PropertyLineTests.E0, PropertyLineTests.N0, new XYZ(3, 4, 0));
        tx.Commit();
        return line;
    }

    [Fact]
    public void PolygonPlanShowsOnlyItsPolygonAndItsFilterKeepsLaterOnesOut()
    {
        var doc = PropertyLineTests.Project();
        var first = PropertyLineTests.Georeference(doc, PropertyLineTests.Lot());
        var second = Draw(doc, 100);
        PolygonPlanService.Report report;
        using (var tx = new Transaction(doc, "plans"))
        {
            tx.Start();
            // PolygonPlanService.Create requires the level and the floor plan view family type
            // that are added here.
            doc.Add(new Level { Name = "Level 0", Elevation = 0 });
            doc.Add(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
            report = PolygonPlanService.Create(doc, new GeoSiteRequest { ExistingLineIds = [first.Id.Value], PlanScale = 250 });
            tx.Commit();
        }
        var plan = (ViewPlan)doc.GetElement(new ElementId(report.ViewIds.Single()))!;
        Assert.Equal($"3DS_POLIGONAL_{first.Id.Value}_01", plan.Name);
        Assert.Equal(250, plan.Scale);
        // The second lot, drawn 100 m east, already exists when the plan is made, and the plan
        // still hides it.
        Assert.Equal([first.Id], new FilteredElementCollector(doc, plan.Id).OfClass(typeof(PropertyLine)).Select(e => e.Id));
        Assert.Equal([plan.Id.Value], PolygonPlanService.ReadViews(doc).Select(v => v.Id));

        var third = Draw(doc, 200);
        using (var tx = new Transaction(doc, "filters"))
        {
            tx.Start();
            // The filters are applied again to every polygon plan found by ReadViews. The third
            // lot then stays hidden in the plan but still shows in the active view.
            foreach (var view in PolygonPlanService.ReadViews(doc)) PolygonViewFilterService.Apply(doc, (View)doc.GetElement(new ElementId(view.Id))!);
            tx.Commit();
        }
        Assert.Equal([first.Id], new FilteredElementCollector(doc, plan.Id).OfClass(typeof(PropertyLine)).Select(e => e.Id));
        Assert.Contains(third.Id, new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(PropertyLine)).Select(e => e.Id));
    }
}
