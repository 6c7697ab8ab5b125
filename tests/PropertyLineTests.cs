/*
 * Tests the GeoSite property-line code against Revit API objects the tests create themselves. Lot
 * supplies a four-point survey traverse with one arc. Project builds a document whose Application
 * has a boundary seed file registered in its Files table. Georeference then sets shared
 * coordinates and creates the property line inside transactions. The facts check drawing,
 * validation, catalog read-back, line styling, refused requests and saved control coordinates.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

public class PropertyLineTests
{
    /// <summary>
    /// Origin easting and northing in meters: every lot point is an offset from them, and the
    /// assertions compare against them after converting Revit feet with 0.3048.
    /// </summary>
    internal const double E0 = 500000, N0 = 2000000;

    /// <summary>A 40 x 30 m lot whose east side bulges as a half circle of radius 15 m.</summary>
    internal static List<SurveyPoint> Lot() =>
    [
        new() { Number = 1, EastingMeters = E0, NorthingMeters = N0 },
        new() { Number = 2, EastingMeters = E0 + 40, NorthingMeters = N0,
            OutgoingArc = new SurveyArc { EndPointNumber = 3, CenterEastingMeters = E0 + 40, CenterNorthingMeters = N0 + 15 } },
        new() { Number = 3, EastingMeters = E0 + 40, NorthingMeters = N0 + 30 },
        new() { Number = 4, EastingMeters = E0, NorthingMeters = N0 + 30 },
    ];

    /// <summary>A project with the boundary seed stored where the core looks for it.</summary>
    internal static Document Project()
    {
        // One Application is shared by the seed and the project, so the project can reach the seed
        // through app.Files.
        var app = new Application();
        var seed = new Document("Seed", application: app);
        // The seed is sketched with six straight lines and two arcs; the circle in
        // CreationAndValidationRefuseWhatTheyCannotHold uses three arcs and is refused.
        PropertyLine.Sketch(seed, Enumerable.Range(0, 6).Select(i => (Curve)Line.CreateBound(new XYZ(i, 0, 0), new XYZ(i, 1, 0)))
            .Concat(Enumerable.Range(0, 2).Select(i => Arc.Create(new XYZ(i, 2, 0), new XYZ(i + 1, 2, 0), new XYZ(i + 0.5, 2.5, 0)))));
        // The seed is closed before it is registered, and the first fact asserts that no document
        // titled Seed is left open after the lot is drawn.
        seed.Close(false);
        // The key is built from the folder of the assembly that holds RevitCompatibility plus an
        // Assets subfolder and the seed file name.
        app.Files[Path.Combine(Path.GetDirectoryName(typeof(RevitCompatibility).Assembly.Location)!, "Assets", "3DS_BoundarySeed_Revit2026.rvt")] = seed;
        return new Document("Project", application: app);
    }

    /// <summary>Georeferences the project at the control point (shared coordinates turned by 30°) and draws the lot, as the handler does.</summary>
    internal static PropertyLine Georeference(Document doc, List<SurveyPoint> points)
    {
        // Internal point that becomes the control point; the first fact repeats (3, 4, 0)
        // literally, so the two must change together.
        var control = new XYZ(3, 4, 0);
        using (var tx = new Transaction(doc, "coordinates"))
        {
            tx.Start();
            // Places easting E0, northing N0 and elevation 10 at the control point, with the
            // shared coordinates turned by π/6, which is 30°.
            SharedCoordinatesService.SetSharedCoordinatesAtPoint(doc, control, E0, N0, 10, Math.PI / 6);
            // Aligns the survey point with the project base point, as the first fact asserts.
            SharedCoordinatesService.AlignSurveyPointToProjectBase(doc, true);
            tx.Commit();
        }
        // Creation must run inside an open transaction; the refusal test shows that the call
        // throws without one.
        using var create = new Transaction(doc, "create");
        create.Start();
        var line = PropertyLineService.CreateFromAbsoluteSharedCoordinates(doc, points, E0, N0, control);
        // Stores the source points on the line in the same transaction, which is what lets
        // ProjectCatalogService.Read return the traverse later.
        ProjectCatalogService.SaveSource(line, points);
        create.Commit();
        return line;
    }

    [Fact]
    public void GeoreferencedLotIsDrawnFromTheSeedValidatedAndReadBackByTheCatalog()
    {
        var doc = Project();
        var points = Lot();
        var line = Georeference(doc, points);

        // GetProjectPosition answers in feet. Each coordinate is multiplied by 0.3048 and rounded
        // to 6 places, so an exact tuple comparison with (E0, N0, 10) holds.
        var control = doc.ActiveProjectLocation.GetProjectPosition(new XYZ(3, 4, 0));
        Assert.Equal((E0, N0, 10.0), (Math.Round(control.EastWest * 0.3048, 6), Math.Round(control.NorthSouth * 0.3048, 6), Math.Round(control.Elevation * 0.3048, 6)));
        Assert.True(BasePoint.GetSurveyPoint(doc).Position.IsAlmostEqualTo(BasePoint.GetProjectBasePoint(doc).Position));
        // Four dependent elements, matching the lot's four sides: three straight sides and the arc
        // from P2 to P3.
        Assert.Equal(4, line.GetDependentElements(null).Count);
        Assert.DoesNotContain(doc.Application.Documents, d => d.Title == "Seed");
        var result = PropertyLineValidationService.Validate(doc, line, points, 10);
        Assert.True(result.MaxHorizontalErrorMeters < 1e-6);
        // 40 × 30 = 1200 for the rectangle plus π·15²/2 ≈ 353.43 for the half circle gives ≈
        // 1553.43, checked to 4 decimals.
        Assert.Equal(1200 + Math.PI * 15 * 15 / 2, result.AreaRevitSquareMeters, 4);
        Assert.Single(result.Arcs);

        var traverse = ProjectCatalogService.Read(new UIApplication(doc)).Traverses.Single();
        Assert.Equal([1, 2, 3, 4], traverse.Points.Select(p => p.Number));
        Assert.Equal(E0 + 40, traverse.Points[2].EastingMeters, 6);
        Assert.Equal(N0 + 15, traverse.Points[1].OutgoingArc!.CenterNorthingMeters, 6);
        // The arc runs from (E0+40, N0) to (E0+40, N0+30) around (E0+40, N0+15) and bulges east.
        // It goes from −90° through 0° to +90°, which is counterclockwise.
        Assert.False(traverse.Points[1].OutgoingArc!.Clockwise);
    }

    [Fact]
    public void CreationAndValidationRefuseWhatTheyCannotHold()
    {
        var doc = Project();
        var points = Lot();
        // No transaction is open yet, so creation is refused before any drawing.
        var error = Assert.Throws<InvalidOperationException>(() => PropertyLineService.CreateFromAbsoluteSharedCoordinates(doc, points, E0, N0, XYZ.Zero));
        Assert.Contains("requiere una transacción", error.Message);

        var line = Georeference(doc, points);
        using var tx = new Transaction(doc, "test");
        tx.Start();
        // The document already holds the line drawn by Georeference, so a second creation is
        // refused even inside a transaction.
        Assert.Contains("ya existe", Assert.Throws<InvalidOperationException>(() =>
            PropertyLineService.CreateFromAbsoluteSharedCoordinates(doc, points, E0, N0, new XYZ(3, 4, 0))).Message);
        // Three points at 0°, 120° and 240° on a 10 m circle around the origin.
        var circle = Enumerable.Range(0, 3).Select(i => new SurveyPoint { Number = i + 1, EastingMeters = E0 + 10 * Math.Cos(i * 2 * Math.PI / 3), NorthingMeters = N0 + 10 * Math.Sin(i * 2 * Math.PI / 3) }).ToList();
        // Each point gets an arc to the next one; the last (i == 2) closes back to point 1, giving
        // three arcs.
        foreach (var (p, i) in circle.Select((p, i) => (p, i)))
            p.OutgoingArc = new SurveyArc { EndPointNumber = i == 2 ? 1 : i + 2, CenterEastingMeters = E0, CenterNorthingMeters = N0 };
        error = Assert.Throws<InvalidOperationException>(() => PropertyLineService.CreateFromAbsoluteSharedCoordinates(doc, circle, E0, N0, XYZ.Zero));
        Assert.Contains("capacidad de arcos", error.Message);
        // Neither refused creation left an element behind: only the Georeference line exists.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(PropertyLine)));

        // Moving P3 one centimetre east makes validation throw with a message naming P3, rather
        // than report a larger error.
        points[2].EastingMeters += 0.01;
        error = Assert.Throws<InvalidOperationException>(() => PropertyLineValidationService.Validate(doc, line, points, 10));
        Assert.Contains("P3", error.Message);
    }

    /// <summary>
    /// Two lines sketched straight into the document, enough for the style tests, which need no
    /// seed or georeference.
    /// </summary>
    static PropertyLine Square(Document doc) => PropertyLine.Sketch(doc, [Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(XYZ.BasisX, XYZ.BasisY)]);

    [Fact]
    public void PropertyLinesTakeTheDefaultStyleThenTheOneTheUserChooses()
    {
        var doc = new Document("Project");
        var line = Square(doc);
        // The default style creates the 3DS_PROPERTY_LINE subcategory with a four-segment pattern.
        // It also overrides the line in the active view with weight 6, green 128 and that pattern.
        PropertyLineStyleService.ApplyDefault(line, doc.ActiveView);
        var style = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Single(c => c.Name == "3DS_PROPERTY_LINE");
        var pattern = (LinePatternElement)doc.GetElement(style.GetLinePatternId(GraphicsStyleType.Projection))!;
        Assert.Equal("3DS_PROPERTY_LINE_TRAZO_DOBLE", pattern.Name);
        Assert.Equal(4, pattern.GetLinePattern().GetSegments().Count);
        var shown = doc.ActiveView.GetElementOverrides(line.Id);
        Assert.Equal<object>((6, (byte)128, pattern.Id), (shown.ProjectionLineWeight!.Value, shown.ProjectionLineColor!.Green, shown.ProjectionLinePatternId!));

        // A reference project lends its property-line pattern, cloned under GeoSite's name.
        var app = new UIApplication(doc);
        // The reference shares doc's Application, so Apply can find it by the name given in
        // ReferenceProject.
        var reference = new Document("Reference", application: doc.Application);
        var dotted = new LinePattern("Dotted");
        dotted.SetSegments([new LinePatternSegment(LinePatternSegmentType.Dash, 0.01), new LinePatternSegment(LinePatternSegmentType.Space, 0.02)]);
        reference.Settings.Categories.NewSubcategory(reference.Settings.Categories.get_Item(BuiltInCategory.OST_Lines), "LINEA DE PROPIEDAD")
            .SetLinePatternId(LinePatternElement.Create(reference, dotted).Id, GraphicsStyleType.Projection);
        // The color is given as comma-separated components here rather than as #hex, and it is
        // accepted.
        PropertyLineStyleService.Apply(app, new GeoSiteRequest { LineColorHex = "255,0,0", LineWeight = 3, ReferenceProject = "Reference" });
        shown = doc.ActiveView.GetElementOverrides(line.Id);
        var cloned = (LinePatternElement)doc.GetElement(shown.ProjectionLinePatternId!)!;
        // The pattern is cloned under GeoSite's name and keeps the reference's segment lengths,
        // such as the 0.02 space.
        Assert.Equal("3DS_PROPERTY_LINE_PATTERN", cloned.Name);
        Assert.Equal(0.02, cloned.GetLinePattern().GetSegments()[1].Length);
        // Apply changes the subcategory itself as well as the view override: its weight becomes 3
        // and its red becomes 255.
        Assert.Equal<object>((3, (byte)255), (style.GetLineWeight(GraphicsStyleType.Projection)!.Value, style.LineColor.Red));
    }

    [Fact]
    public void StyleRequestsAreRefusedWithTheirReason()
    {
        var doc = new Document("Project");
        var line = Square(doc);
        var app = new UIApplication(doc);
        // Local helper that returns the message of the exception Apply must throw.
        string Refusal(GeoSiteRequest request) => Assert.Throws<InvalidOperationException>(() => PropertyLineStyleService.Apply(app, request)).Message;
        var solid = LinePatternElement.GetSolidPatternId().Value;
        // "#12345" has only five hex digits.
        Assert.Contains("Color inválido", Refusal(new() { LineColorHex = "#12345", LineWeight = 3, LinePatternId = solid }));
        // Weight 17 is refused, while 3 passes in the other requests.
        Assert.Contains("grosor", Refusal(new() { LineColorHex = "#123456", LineWeight = 17, LinePatternId = solid }));
        // The line's own id is not a line pattern element.
        Assert.Contains("patrón", Refusal(new() { LineColorHex = "#123456", LineWeight = 3, LinePatternId = line.Id.Value }));
        // No document named Closed is open, so the reference project cannot be read.
        Assert.Contains("ya no está abierto", Refusal(new() { LineColorHex = "#123456", LineWeight = 3, ReferenceProject = "Closed" }));
        // The active view's id is passed as an existing line, which is not a property line.
        Assert.Contains("ya no es un lindero", Refusal(new() { LineColorHex = "#123456", LineWeight = 3, LinePatternId = solid, ExistingLineIds = [doc.ActiveView.Id.Value] }));
        // Swapping in a plain View comes last so that every earlier request ran with the plan view
        // active.
        doc.ActiveView = doc.Add(new View());
        Assert.Contains("Abre una planta", Refusal(new() { LineColorHex = "#123456", LineWeight = 3, LinePatternId = solid }));
    }

    [Fact]
    public void SavedControlCoordinatesLeadBackToTheirInternalPoint()
    {
        var doc = Project();
        // Saves control coordinates 10 m east, 20 m north and 5 m up from the origin;
        // InternalPoint must map back to exactly those values in meters.
        GeographicControlService.Save(doc, E0 + 10, N0 + 20, 5);
        var position = doc.ActiveProjectLocation.GetProjectPosition(GeographicControlService.InternalPoint(doc));
        Assert.Equal(E0 + 10, position.EastWest * 0.3048, 6);
        Assert.Equal(N0 + 20, position.NorthSouth * 0.3048, 6);
        Assert.Equal(5, position.Elevation * 0.3048, 6);
    }
}
