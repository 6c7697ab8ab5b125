/*
 * Covers generating plan documentation for a lot: spot coordinates at each vertex, an area note,
 * bearing tags, and a warning when legs are too short for the coordinate text at the view's scale.
 * Documented builds the shared starting point: a georeferenced project that holds the annotation
 * types the request names by id. The last test starts from a bare project and checks that those
 * types are copied in from a library document registered under the package folder.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

[Collection("GeoSite session")]
public class DocumentationTests
{
    /// <summary>The georeferenced lot in its plan, with the types the documentation asks for.</summary>
    static (Document Doc, PropertyLine Line, GeoSiteRequest Request) Documented()
    {
        var doc = PropertyLineTests.Project();
        var line = PropertyLineTests.Georeference(doc, PropertyLineTests.Lot());
        GeoSiteSession.SynchronizeDocument(doc);
        using var tx = new Transaction(doc, "types");
        tx.Start();
        var coordinate = doc.Add(new DimensionType { Name = "3DS_COORD", StyleType = DimensionStyleType.SpotCoordinate });
        var area = doc.Add(new TextNoteType { Name = "3DS_ARIAL_6.00 mm" });
        // The area text is 6 mm, stored in feet as 6 / 304.8.
        area.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(6 / 304.8);
        // The bearing tag family goes under the property line segment tag category, and the routed
        // coordinate symbol goes under generic annotation.
        var family = doc.Add(new Family { Name = "3DS_BEARING", FamilyCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_SitePropertyLineSegmentTags) });
        var bearing = doc.Add(new FamilySymbol { Name = "3DS_CUADRANTAL", Family = family });
        var glyphs = doc.Add(new Family { Name = "3DS_COORD_ROUTED_SYMBOL", FamilyCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericAnnotation) });
        doc.Add(new FamilySymbol { Name = "3DS_COORD_ROUTED_SYMBOL", Family = glyphs });
        tx.Commit();
        // The scale is set after the commit, and the tests read it when they size text on paper.
        doc.ActiveView.Scale = 200;
        return (doc, line, new GeoSiteRequest
        {
            Type = GeoSiteRequestType.GenerateDocumentation, DocumentationViewIds = [doc.ActiveView.Id.Value],
            CoordinateTypeId = coordinate.Id.Value, AreaTypeId = area.Id.Value, BearingTypeId = bearing.Id.Value,
            IncludeBearingAnnotations = true, AnnotationOffsetMillimeters = 3, PointCircleDiameterMillimeters = 1.5
        });
    }

    [Fact]
    public void PlanGetsACoordinatePerVertexTheAreaAndTheBearings()
    {
        var (doc, line, request) = Documented();
        using var tx = new Transaction(doc, "documentation");
        tx.Start();
        var report = DocumentationService.GenerateForViews(doc, request).Single().Result;
        tx.Commit();

        var view = doc.ActiveView;
        // Elements count as generated output only when GeneratedBoundary links them back to this
        // lot's UniqueId, so unrelated annotations in the view are left out.
        var generated = new FilteredElementCollector(doc, view.Id).Where(e => DocumentationService.GeneratedBoundary(e) == line.UniqueId).ToList();
        var spots = generated.OfType<SpotDimension>().ToList();
        Assert.Equal(["1 -", "2 -", "3 -", "4 -"], spots.Select(CoordinateCaptionService.Prefix).Order());
        Assert.Contains(generated.OfType<TextNote>(), n => n.Text.Contains("m²"));
        Assert.Equal(3, generated.OfType<IndependentTag>().Count());
        // The reported count must match the elements found in the view, so everything the service
        // counts as created carries the boundary link.
        Assert.Equal(generated.Count, report.Created);
    }

    // With 2.5 mm coordinate text, every edge of the lot is under six text heights on paper at 1:5000.
    [Fact]
    public void EdgesSmallForTheCoordinateTextAreWarnedOf()
    {
        var (doc, _, request) = Documented();
        // At 1:5000, 2.5 mm of text is 2.5 × 5000 = 12.5 m in the model, and six text heights is
        // 75 m.
        doc.ActiveView.Scale = 5000;
        using var tx = new Transaction(doc, "documentation");
        tx.Start();
        // The coordinate dimension type's text is shrunk to 2.5 mm here, replacing whatever size
        // it had before, so the threshold above applies.
        doc.GetElement(new ElementId(request.CoordinateTypeId))!.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8);
        var report = DocumentationService.GenerateForViews(doc, request).Single().Result;
        tx.Commit();

        Assert.Contains(report.Warnings, w => w.StartsWith("A escala 1:5000, 4 tramos quedan muy pequeños"));
    }

    [Fact]
    public void DocumentationTypesAreCopiedFromThePackageLibrary()
    {
        var doc = PropertyLineTests.Project();
        var library = new Document("Library", application: doc.Application);
        var bearings = library.Add(new Family { Name = "3DS_BEARING", FamilyCategory = library.Settings.Categories.get_Item(BuiltInCategory.OST_SitePropertyLineSegmentTags) });
        library.Add(new FamilySymbol { Name = "3DS_CUADRANTAL", Family = bearings });
        library.Add(new DimensionType { Name = "3DS_COORD", StyleType = DimensionStyleType.SpotCoordinate });
        library.Add(new TextNoteType { Name = "3DS_ARIAL_6.00 mm" });
        // The library is built in memory and closed. It is then registered in the application's
        // file table under the package path, so EnsureLoaded finds it there instead of on disk.
        library.Close(false);
        doc.Application.Files[Path.Combine(DocumentationAssets.Folder, "3DS_GeoSite_Standards_Revit2026.rvt")] = library;
        doc.Add(new TextNoteType { Name = "Text" });

        DocumentationAssets.EnsureLoaded(doc);

        Assert.Contains(doc.Elements.OfType<FamilySymbol>(), s => s.FamilyName == "3DS_BEARING");
        var coordinate = doc.Elements.OfType<DimensionType>().Single(t => t.Name == "3DS_COORD");
        Assert.Equal(0.001, coordinate.GetUnitsFormatOptions().Accuracy);
        // The library holds only the 6 mm Arial type, yet the project ends up with the 2, 4 and 6
        // mm types.
        Assert.Equal(["3DS_ARIAL_2.00 mm", "3DS_ARIAL_4.00 mm", "3DS_ARIAL_6.00 mm"], doc.Elements.OfType<TextNoteType>().Select(t => t.Name).Where(n => n.StartsWith("3DS_ARIAL")).Order());
        // Once the types are copied, the library document must not stay open in the application.
        Assert.DoesNotContain(doc.Application.Documents, d => d.Title == "Library");
    }
}
