/*
 * Checks that construction tables for a georeferenced lot go into a new drafting view, and that
 * regenerating them rewrites that same view. A drafting view family type and a text note type must
 * exist before either call. Both Generate calls run inside one transaction, and the view and its
 * notes are read after the commit.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

[Collection("GeoSite session")]
public class ConstructionTableTests
{
    [Fact]
    public void TableViewListsEveryLegOfTheLotAndRegeneratesInPlace()
    {
        var doc = PropertyLineTests.Project();
        var line = PropertyLineTests.Georeference(doc, PropertyLineTests.Lot());
        GeoSiteSession.SynchronizeDocument(doc);
        ConstructionTableService.Report created, again;
        using (var tx = new Transaction(doc, "tables"))
        {
            tx.Start();
            doc.Add(new ViewFamilyType { Name = "Drafting View", ViewFamily = ViewFamily.Drafting });
            var text = doc.Add(new TextNoteType { Name = "Text 2.5 mm" });
            // Revit stores lengths in feet, so 2.5 mm is set as 2.5 / 304.8 ≈ 0.0082 ft.
            text.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8);
            created = ConstructionTableService.Generate(doc, new GeoSiteRequest { Type = GeoSiteRequestType.GenerateConstructionTables, ExistingLineIds = [line.Id.Value] });
            // The regenerate request names the same line, so it updates the view just created
            // instead of adding a second one.
            again = ConstructionTableService.Generate(doc, new GeoSiteRequest { Type = GeoSiteRequestType.RegenerateConstructionTables, ExistingLineIds = [line.Id.Value] });
            tx.Commit();
        }
        Assert.Equal(1, created.Created);
        Assert.Equal(5, again.Rows); // the starting vertex, then one row per leg
        // Equal view ids show the regeneration reused the view rather than replacing it.
        Assert.Equal(created.ViewIds, again.ViewIds);
        var notes = new FilteredElementCollector(doc, new ElementId(created.ViewIds.Single())).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
        Assert.Contains(notes, n => n.Text.Contains("40.000"));
    }
}
