/*
 * Turns a property line's stored traverse and its Revit boundary curves into a construction table,
 * then draws it as text notes and detail lines inside a dedicated drafting view. Describe pairs
 * each traverse side with exactly one boundary Line or Arc and reshapes the rows into arrival
 * form. Generate picks or creates the drafting views for each requested line, erases the
 * previously drawn table, measures column widths with throwaway notes, then redraws and validates.
 * Each view and drawn element carries a JSON stamp in extensible storage naming its role and
 * boundary, which later runs use to find, replace and check their own content. Generate must run
 * inside an open Revit transaction.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Builds construction tables for property lines, each in its own drafting view.
/// A table lists sides, bearings, distances and vertex coordinates of the boundary.
/// </summary>
public static class ConstructionTableService
{
    /// <summary>
    /// Identifies the extensible-storage schema; stamps written under it can be found again only
    /// through this exact value.
    /// </summary>
    private static readonly Guid Guid = new("0C6B6B2A-5EBB-4724-89AB-83693D14D957");

    /// <summary>
    /// Returns the schema already registered in the session, or else builds it with a single string
    /// field, Data, that holds a serialized Stamp.
    /// </summary>
    private static Schema Schema
    {
        get
        {
            if (Schema.Lookup(Guid) is { } existing)
            {
                return existing;
            }

            SchemaBuilder builder = new(Guid);
            builder.SetSchemaName("MelteRioGeoSiteConstructionTable");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Data", typeof(string));
            return builder.Finish();
        }
    }

    /// <summary>
    /// Stamp stored on views and drawn elements. In this code Role is polygon-view, grid, cell,
    /// title or footer, and Boundary is the property line's UniqueId. Width and Height are the cell
    /// budget in millimetres that Validate checks the text against.
    /// </summary>
    private sealed record Stamp(string Role, string Boundary, string Label = "", double Width = 0, double Height = 0);

    /// <summary>
    /// Returns null when the element has no entity of this schema; callers rely on that null to
    /// tell table content apart from manual content.
    /// </summary>
    private static Stamp Read(Element e)
    {
        Entity entity = e.GetEntity(Schema);
        return entity.IsValid()
            ? System.Text.Json.JsonSerializer.Deserialize<Stamp>(entity.Get<string>(Schema.GetField("Data")))!
            : null!;
    }

    /// <summary>
    /// Replaces any entity of this schema already on the element, so marking a view again updates
    /// its stored label.
    /// </summary>
    private static void Mark(Element e, Stamp stamp)
    {
        Entity entity = new(Schema);
        entity.Set(Schema.GetField("Data"), System.Text.Json.JsonSerializer.Serialize(stamp));
        e.SetEntity(entity);
    }

    /// <summary>
    /// Converts Revit internal length (feet) to metres.
    /// </summary>
    private static double M(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
    /// <summary>
    /// Converts millimetres to Revit internal length. All drawing coordinates are laid out in
    /// millimetres and converted through here.
    /// </summary>
    private static double Mm(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    /// <summary>
    /// Three decimals in the invariant culture, so 12.5 prints as 12.500 whatever the machine's
    /// locale.
    /// </summary>
    private static string Number(double value) => value.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// One table row. Distance is the geometric length in metres; SourceDistance, when set, is
    /// imported text shown in its place. Radius and Sweep are filled only for arcs, with Sweep in
    /// degrees. Initial marks the leading row that holds only the first vertex.
    /// </summary>
    public sealed record Row(
        string Vertex, string Side, double Distance, string Bearing,
        double East, double North, bool IsArc,
        double Radius = 0, double Sweep = 0, bool Initial = false,
        string? SourceDistance = null);

    /// <summary>
    /// Area is in square metres and Perimeter in metres, both taken from native geometry rather
    /// than from imported measurements.
    /// </summary>
    public sealed record Table(
        long BoundaryId,
        string Label,
        double Area,
        double Perimeter,
        List<Row> Rows,
        string NumberingEvidence);

    /// <summary>
    /// Tables counts views actually drawn and Created counts new views. Existing counts lines whose
    /// view was reused without redrawing. Missing counts lines skipped during regeneration because
    /// they had no view. ViewId is the first reported view.
    /// </summary>
    public sealed record Report(
        long ViewId,
        int Tables,
        int Rows,
        int Curves,
        int Created,
        int Regenerated,
        int Existing,
        int Missing,
        List<long> ViewIds);

    /// <summary>
    /// Builds the table for one line by pairing each traverse side with its native curve. Side i
    /// runs from point i to point i+1, wrapping to point 0 after the last, and must match exactly
    /// one unused curve in either direction. A duplicate, missing or extra curve throws. So does a
    /// boundary with several loops or with curves other than lines and circular arcs.
    /// </summary>
    public static Table Describe(PropertyLine line, string label = "")
    {
        ExistingTraverse source = ProjectCatalogService.ReadTraverse(line);
        List<SurveyPoint> points = source.Points;
        IList<CurveLoop> boundary = RevitCompatibility.GetBoundary(line);
        if (boundary.Count != 1 || boundary[0].Any(c => c is not Line && c is not Arc))
        {
            throw new InvalidOperationException("El cuadro admite un contorno único de rectas y arcos circulares.");
        }

        List<Curve> curves = boundary[0].ToList();
        // Expresses a model point in project survey coordinates, in metres, so it can be compared
        // with the stored traverse points.
        SurveyPoint Peer(XYZ p)
        {
            ProjectPosition position = line.Document.ActiveProjectLocation.GetProjectPosition(p);
            return new SurveyPoint { EastingMeters = M(position.EastWest), NorthingMeters = M(position.NorthSouth) };
        }
        // Each curve is converted once and keeps its index, which the used set tracks.
        List<(Curve Curve, int Index, SurveyPoint A, SurveyPoint B)> peerCurves =
            curves.Select((c, i) => (c, i, Peer(c.GetEndPoint(0)), Peer(c.GetEndPoint(1))))
            .ToList();
        List<Row> rows = new();
        HashSet<int> used = new();
        for (int i = 0; i < points.Count; i++)
        {
            SurveyPoint a = points[i];
            SurveyPoint b = points[(i + 1) % points.Count];
            // Endpoints match when they lie within a micrometre of each other.
            static bool Matches(SurveyPoint a, SurveyPoint b) =>
                SurveyMath.DistanceMeters(a, b) < 0.000001;
            // Skipping indices already in used stops two sides from claiming the same curve when
            // endpoints repeat.
            List<(Curve Curve, int Index, SurveyPoint A, SurveyPoint B)> match = peerCurves.Where(c =>
                !used.Contains(c.Index) &&
                ((Matches(a, c.A) && Matches(b, c.B)) || (Matches(a, c.B) && Matches(b, c.A))))
                .ToList();
            if (match.Count != 1)
            {
                throw new InvalidOperationException(
                    $"Lindero {line.Id.Value}: no se pudo contrastar P{a.Number}-P{b.Number} con un único tramo nativo.");
            }

            (Curve curve, int index, SurveyPoint _, SurveyPoint _) = match.Single();
            used.Add(index);
            double radius = curve is Arc arc ? M(arc.Radius) : 0;
            // Sweep in degrees from arc length over radius: an arc 15.708 m long on a 10 m radius
            // gives 1.5708 rad, which is 90°.
            double sweep = curve is Arc viaArc ? viaArc.Length / viaArc.Radius * 180 / Math.PI : 0;
            // A matching imported leg supplies the bearing text for straight sides and the
            // distance text for any side. Arcs always show the CURVA * marker instead, which
            // points to their footer notes.
            SurveySourceLeg? imported = SurveySourceMeasurements.Matching(a, b);
            rows.Add(new Row(
                a.DisplayId,
                $"{a.DisplayId}-{b.DisplayId}",
                M(curve.Length),
                curve is Arc ? "CURVA *" : imported?.Bearing ?? SurveyBearing.FromDelta(
                    b.EastingMeters - a.EastingMeters, b.NorthingMeters - a.NorthingMeters),
                a.EastingMeters,
                a.NorthingMeters,
                curve is Arc,
                radius,
                sweep,
                SourceDistance: imported?.Distance));
        }

        // Catches curves left over when the traverse has fewer sides than the boundary has curves.
        if (used.Count != curves.Count)
        {
            throw new InvalidOperationException("La numeración no abarca todos los tramos del lindero.");
        }

        // Outgoing rows become arrival rows before display; see ArrivalRows.
        rows = ArrivalRows(rows);
        // A blank label falls back to LINDERO followed by the element id.
        return new Table(
            line.Id.Value,
            string.IsNullOrWhiteSpace(label) ? $"LINDERO {line.Id.Value}" : label.Trim(),
            UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(line), UnitTypeId.SquareMeters),
            curves.Sum(c => M(c.Length)),
            rows,
            source.NumberingEvidence);
    }

    /// <summary>
    /// Lists non-template drafting views stamped as polygon views, sorted by name without regard to
    /// case. Label is the view's name, not the label stored in its stamp.
    /// </summary>
    public static List<ConstructionViewOption> ReadViews(Document doc) => new FilteredElementCollector(doc)
        .OfClass(typeof(ViewDrafting))
        .Cast<ViewDrafting>()
        .Where(v => !v.IsTemplate && Read(v)?.Role == "polygon-view")
        .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
        .Select(v => new ConstructionViewOption
        {
            ViewId = v.Id.Value,
            BoundaryUniqueId = Read(v).Boundary,
            Label = v.Name
        })
        .ToList();

    /// <summary>
    /// Creates or regenerates table views for the requested lines. In create mode, a line that
    /// already has a view is only reported unless an additional view is requested. In regenerate
    /// mode, every stamped view of the line is redrawn, or only TableViewId when it is given, and
    /// lines without a view count as missing. Everything runs in one sub-transaction, committed
    /// only after every drawn view passed validation and at least one view was reported.
    /// </summary>
    public static Report Generate(Document doc, GeoSiteRequest request)
    {
        // The document must already be inside an open transaction, because only a sub-transaction
        // is started here.
        if (!doc.IsModifiable)
        {
            throw new InvalidOperationException("El cuadro requiere una operación activa en Revit.");
        }

        // Duplicate ids collapse to one. An id that no longer resolves to a property line aborts
        // the whole request.
        List<PropertyLine> lines = request.ExistingLineIds.Distinct().Select(id =>
            doc.GetElement(new ElementId(id)) as PropertyLine
            ?? throw new InvalidOperationException("El polígono ya no existe. Pulsa LEER POLÍGONOS y vuelve a seleccionarlo.")).ToList();
        if (lines.Count == 0)
        {
            throw new InvalidOperationException("Selecciona un polígono del proyecto.");
        }
        bool update = request.Type == GeoSiteRequestType.RegenerateConstructionTables;
        // A specific view can be targeted only when regenerating a single line.
        if (request.TableViewId != 0 && (!update || lines.Count != 1))
        {
            throw new InvalidOperationException("Selecciona un solo polígono para regenerar una vista concreta.");
        }

        using SubTransaction transaction = new(doc);
        transaction.Start();
        // Read once, before any view is created, so views created during this run are not picked
        // up again here.
        List<ConstructionViewOption> existingViews = ReadViews(doc);
        List<long> viewIds = new();
        List<long> reportIds = new();
        int tableCount = 0;
        int regenerated = 0;
        int existing = 0;
        int missing = 0;
        int rowCount = 0;
        int arcCount = 0;
        foreach (PropertyLine line in lines)
        {
            List<ConstructionViewOption> selectedViews = existingViews
                .Where(v => v.BoundaryUniqueId == line.UniqueId)
                .ToList();
            if (update)
            {
                if (request.TableViewId != 0)
                {
                    selectedViews = selectedViews.Where(v => v.ViewId == request.TableViewId).ToList();
                    // Fails when the chosen view was deleted or is stamped for another boundary.
                    if (selectedViews.Count != 1)
                    {
                        throw new InvalidOperationException("La vista elegida ya no existe o pertenece a otro polígono. Vuelve a leer los polígonos.");
                    }
                }

                if (selectedViews.Count == 0)
                {
                    missing++;
                    continue;
                }
            }
            else
            {
                // A reused view is reported without being redrawn, so it adds to Existing but not
                // to Tables.
                if (selectedViews.Count > 0 && !request.CreateAdditionalTableView)
                {
                    // An existing view is reused unless another one is requested.
                    existing++;
                    reportIds.Add(selectedViews[0].ViewId);
                    continue;
                }
                // The request's site label is passed only when a single line was requested;
                // otherwise NewView falls back to the saved title label.
                ViewDrafting created = NewView(
                    doc, line, lines.Count == 1 ? request.TableSiteLabel : "");
                selectedViews = new List<ConstructionViewOption>
                {
                    new() { ViewId = created.Id.Value, BoundaryUniqueId = line.UniqueId }
                };
                tableCount++;
            }

            // Imported measurements are associated only for a single line with at least three
            // request points. This runs before any table for the line is described.
            if (lines.Count == 1 && request.Points.Count >= 3)
            {
                // Imported measurements are associated only when vertex IDs,
                // coordinates and directed edges agree; geometry is unchanged.
                List<SurveyPoint> source = ProjectCatalogService.ReadTraverse(line).Points;
                if (SurveySourceMeasurements.CanAssociate(source, request.Points))
                {
                    SurveySourceMeasurements.Restore(source, request.Points);
                    ProjectCatalogService.SaveSource(line, source);
                    BearingLabelService.Synchronize(doc, line);
                    GeoSiteLog.Write(
                        "CONSTRUCTION_SOURCE_ASSOCIATED",
                        "Boundary=" + line.UniqueId + "; exact vertex IDs, coordinates and directed edges; geometry unchanged.");
                }
            }

            foreach (ConstructionViewOption selected in selectedViews)
            {
                ViewDrafting view = (ViewDrafting)doc.GetElement(new ElementId(selected.ViewId));
                Stamp viewStamp = Read(view);
                // Label priority is the request's site label for a single line, then the label
                // stored on the view, then any title label saved in the document for this
                // boundary.
                string displayLabel = lines.Count == 1 && !string.IsNullOrWhiteSpace(request.TableSiteLabel)
                    ? request.TableSiteLabel.Trim()
                    : viewStamp.Label;
                if (string.IsNullOrWhiteSpace(displayLabel))
                {
                    displayLabel = SavedLabel(doc, line);
                }
                Table table = Describe(line, displayLabel);
                // Every stamped element in the view is old table content that will be deleted and
                // redrawn; unstamped elements are left in place.
                List<(Element Element, Stamp Stamp)> stamped = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Select(e => (Element: e, Stamp: Read(e)))
                    .Where(e => e.Stamp is not null)
                    .ToList();
                // Refuses to touch a view that also holds another boundary's table.
                if (stamped.Any(e => e.Stamp.Boundary != line.UniqueId))
                {
                    throw new InvalidOperationException("La vista contiene cuadros de otros polígonos. No se modificó.");
                }

                // Without a previous title the table starts at the view origin.
                double originX = 0;
                double originTop = 0;
                (Element peerElement, Stamp peerStamp) peerTitle = stamped.FirstOrDefault(e => e.Stamp.Role == "title");
                if (peerTitle.peerElement is TextNote peerTitleText)
                {
                    // Recovers the old top-left corner from the previous title. Its stored width
                    // is the total width minus 2, and it was placed at mid-width and 5 mm below
                    // the top. A title at (100, 45) mm with width 140 gives x = 100 − 71 = 29 and
                    // top = 50.
                    originX = M(peerTitleText.Coord.X) * 1000 - (peerTitle.peerStamp.Width + 2) / 2;
                    originTop = M(peerTitleText.Coord.Y) * 1000 + 5;
                }
                if (stamped.Count > 0)
                {
                    // Old table elements are deleted only after their position has been read.
                    doc.Delete(stamped.Select(e => e.Element.Id).ToList());
                }
                // Scale 1 keeps drawn millimetres and text sizes in the same units, which the
                // width budgets assume.
                view.Scale = 1;

                (ElementId title, ElementId head, ElementId body) = Types(doc);
                // Widths are measured for the current table only, using the same text types that
                // Draw uses.
                double[] widths = MeasureColumns(doc, view, new List<Table> { table }, head, body);
                Draw(doc, view, table, line.UniqueId, originX, originTop, widths, (title, head, body));
                // The view stamp is rewritten with the label actually drawn, which becomes the
                // fallback label on the next run.
                Mark(view, new Stamp("polygon-view", line.UniqueId, table.Label));
                // Regenerate so that the new notes and detail lines can be measured.
                doc.Regenerate();
                // Validate throws when text overflows its cell or the table overlaps manual
                // content, which stops the run before Commit.
                Validate(doc, view);
                viewIds.Add(view.Id.Value);
                reportIds.Add(view.Id.Value);
                rowCount += table.Rows.Count;
                arcCount += table.Rows.Count(r => r.IsArc);
                if (update)
                {
                    regenerated++;
                }
                GeoSiteLog.Write(
                    update ? "CONSTRUCTION_TABLE_REGENERATED" : "CONSTRUCTION_TABLE_CREATED",
                    System.Text.Json.JsonSerializer.Serialize(new { view.Id.Value, view.Name, Boundary = line.UniqueId, table }));
            }
        }
        // Throws when nothing was drawn or reused, for example a regeneration in which every line
        // was missing its view.
        if (reportIds.Count == 0)
        {
            throw new InvalidOperationException(
                "Los polígonos seleccionados todavía no tienen cuadros independientes. Usa CREAR CUADROS primero.");
        }
        transaction.Commit();
        // Tables uses viewIds, which holds only drawn views, while ViewIds also includes reused
        // ones.
        Report report = new(reportIds[0], viewIds.Count, rowCount, arcCount, tableCount,
            regenerated, existing, missing, reportIds.Distinct().ToList());
        GeoSiteLog.Write("CONSTRUCTION_TABLES", System.Text.Json.JsonSerializer.Serialize(report));
        return report;
    }

    /// <summary>
    /// Scans every text note in the document and takes the first title stamped for this boundary.
    /// Returns an empty string when there is none.
    /// </summary>
    private static string SavedLabel(Document doc, PropertyLine line) => new FilteredElementCollector(doc)
        .OfClass(typeof(TextNote))
        .Select(e => Read(e))
        .FirstOrDefault(s => s?.Role == "title" && s.Boundary == line.UniqueId)?.Label ?? "";

    /// <summary>
    /// Creates a drafting view for the line, stamps it as a polygon view and gives it a name not
    /// yet used.
    /// </summary>
    private static ViewDrafting NewView(Document doc, PropertyLine line, string label)
    {
        // Reuses the drafting view type with the dedicated name, or else duplicates the first
        // drafting type under that name. A project without any drafting type throws.
        ViewFamilyType type = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting && t.Name == "FENDELOR_CUADRO_DE_CONSTRUCCION")
            ?? (ViewFamilyType)(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                ?? throw new InvalidOperationException("El proyecto no tiene un tipo de vista de diseño."))
                .Duplicate("FENDELOR_CUADRO_DE_CONSTRUCCION");

        if (string.IsNullOrWhiteSpace(label))
        {
            label = SavedLabel(doc, line);
        }
        // Builds a name-safe suffix. Text is upper-cased, every character that is not a letter or
        // digit becomes an underscore, runs collapse and the ends are trimmed, so Lote 3 / Norte
        // becomes LOTE_3_NORTE.
        string suffix = Regex.Replace(new string(label.ToUpperInvariant().Select(
            c => char.IsLetterOrDigit(c) ? c : '_').ToArray()), "_+", "_").Trim('_');
        // The suffix is capped at 48 characters, and an empty result falls back to POLIGONO.
        if (suffix.Length > 48)
        {
            suffix = suffix.Substring(0, 48);
        }
        if (suffix.Length == 0)
        {
            suffix = "POLIGONO";
        }
        string prefix = $"FENDELOR_CUADRO_{line.Id.Value}_{suffix}";
        // Existing view names are compared without regard to case.
        HashSet<string> used = new(
            new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name),
            StringComparer.OrdinalIgnoreCase);
        int suffixNumber = 1;
        while (used.Contains($"{prefix}_{suffixNumber:00}"))
        {
            suffixNumber++;
        }
        ViewDrafting view = ViewDrafting.Create(doc, type.Id);
        view.Name = $"{prefix}_{suffixNumber:00}";
        view.Scale = 1;
        // Stamps the view with the label as resolved here, which may be empty.
        Mark(view, new Stamp("polygon-view", line.UniqueId, label));
        return view;
    }

    /// <summary>
    /// Turns outgoing rows, whose vertex is the side's start, into arrival rows whose vertex is the
    /// side's end. A leading Initial row carries only the first vertex and its coordinates. Sides
    /// A-B, B-C, C-A give rows A (initial), B with A-B, C with B-C and A with C-A, so n sides yield
    /// n+1 rows and the table closes on its first vertex. Empty input returns an empty list.
    /// </summary>
    public static List<Row> ArrivalRows(IReadOnlyList<Row> outgoing)
    {
        if (outgoing.Count == 0)
        {
            return new List<Row>();
        }

        Row first = outgoing[0];
        List<Row> rows = new() { new Row(first.Vertex, "", 0, "", first.East, first.North, false, 0, 0, true) };
        for (int i = 0; i < outgoing.Count; i++)
        {
            Row current = outgoing[i];
            Row next = outgoing[(i + 1) % outgoing.Count];
            // Each row keeps its departure side and arrives at the next vertex.
            rows.Add(current with { Vertex = next.Vertex, East = next.East, North = next.North, Initial = false });
        }
        return rows;
    }

    /// <summary>
    /// Maps a row to the nine display columns EST, PV, N/S, ÁNGULO, E/W, DISTANCIA, V, Y, X. The
    /// side splits at its first hyphen into station and point, and the bearing splits into three
    /// parts for the N/S, angle and E/W columns. Y is the northing and X the easting. The Initial
    /// row shows only its vertex and coordinates.
    /// </summary>
    public static string[] Values(Row row)
    {
        (string n, string s, string e) = ArrivalSurveyTable.SplitBearing(row.Bearing);
        string[] sides = row.Side.Split('-', 2);
        return new[]
        {
            row.Initial ? "" : sides[0],
            row.Initial || sides.Length < 2 ? "" : sides[1],
            row.Initial ? "" : n, row.Initial ? "" : s, row.Initial ? "" : e,
            row.Initial ? "" : row.SourceDistance ?? Number(row.Distance), row.Vertex, Number(row.North), Number(row.East)
        };
    }

    private static double[] MeasureColumns(
        Document doc, View view, List<Table> tables, ElementId headType, ElementId bodyType)
    {
        // Minimum column widths in millimetres, in the same order as the headings and as Values.
        double[] widths = { 12, 12, 10, 30, 10, 22, 16, 30, 30 };
        string[] targets = { "EST", "PV", "N/S", "ÁNGULO", "E/W", "DISTANCIA", "V", "Y", "X" };
        using SubTransaction probe = new(doc);
        probe.Start();
        List<(int Column, TextNote Note)> probes = new();
        for (int column = 0; column < 9; column++)
        {
            probes.Add((column, TextNote.Create(doc, view.Id, XYZ.Zero, targets[column], new TextNoteOptions(headType))));
        }
        // Headings are probed with the heading type; every distinct value
        // of each column is probed with the body type.
        for (int column = 0; column < 9; column++)
        {
            foreach (string value in tables.SelectMany(t => t.Rows).Select(r => Values(r)[column])
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct())
            {
                probes.Add((column, TextNote.Create(doc, view.Id, XYZ.Zero, value,
                    new TextNoteOptions(bodyType))));
            }
        }
        // Regeneration is needed before the probes' widths can be read.
        doc.Regenerate();
        foreach ((int column, TextNote note) in probes)
        {
            // Each column keeps the wider of its minimum and its widest probe plus 2 mm. A 24.3 mm
            // bearing in a 30 mm column leaves 30, while a 31 mm one widens it to 33.
            widths[column] = Math.Max(
                widths[column], UnitUtils.ConvertFromInternalUnits(note.Width, UnitTypeId.Millimeters) + 2);
        }
        probe.RollBack();
        return widths;
    }

    /// <summary>
    /// Returns the title, heading and body text types. Any type missing by name is created by
    /// duplicating the first text type in the project.
    /// </summary>
    private static (ElementId Title, ElementId Head, ElementId Body) Types(Document doc)
    {
        TextNoteType seed = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault()
            ?? throw new InvalidOperationException("Falta un tipo de texto en el proyecto.");
        // Settings are reapplied on every call, so existing types are reset to these values each
        // time.
        ElementId Create(string name, double height, bool red)
        {
            TextNoteType type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t => t.Name == name) ?? (TextNoteType)seed.Duplicate(name);
            type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
            // Text size is given in millimetres: 4 for the title, 2 for headings and body.
            type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Mm(height));
            // The colour integer holds red in its low byte, so 255 gives red and 0 gives black.
            type.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(red ? 255 : 0);
            type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(0);
            type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.Set(0);
            type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
            type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
            return type.Id;
        }

        return (
            Create("FENDELOR_CUADRO_TITULO", 4, true),
            Create("FENDELOR_CUADRO_ENCABEZADO", 2, true),
            Create("FENDELOR_CUADRO_DATO", 2, false));
    }

    /// <summary>
    /// Draws one table with its top-left corner at (x, y) in millimetres. The layout is a 10 mm
    /// title band, a 10 mm header made of two 5 mm sub-rows, 5 mm per data row, and footer lines
    /// below. With y = 0 and four rows, bottom is 0 − 10 − 10 − 20 = −40 mm. The grid is drawn
    /// first, then text is centred in each cell, and every element is stamped with the boundary
    /// key.
    /// </summary>
    private static void Draw(
        Document doc, View view, Table table, string key, double x, double y, double[] widths,
        (ElementId Title, ElementId Head, ElementId Body) types)
    {
        double total = widths.Sum();
        double titleH = 10;
        double rowH = 5;
        double headerH = 10;
        // The table grows downward from its top edge at y.
        double bottom = y - titleH - headerH - rowH * table.Rows.Count;
        Category linea = doc.Settings.Categories[BuiltInCategory.OST_Lines];
        // Reuses or creates the line subcategory, then sets it to black, weight 1 and a solid
        // pattern on every call.
        Category style = linea.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == "FENDELOR_CUADRO_LINEA")
            ?? doc.Settings.Categories.NewSubcategory(linea, "FENDELOR_CUADRO_LINEA");
        style.LineColor = new Color(0, 0, 0);
        style.SetLineWeight(1, GraphicsStyleType.Projection);
        style.SetLinePatternId(LinePatternElement.GetSolidPatternId(), GraphicsStyleType.Projection);
        GraphicsStyle gridStyle = style.GetGraphicsStyle(GraphicsStyleType.Projection);
        // Ten column edges in millimetres for nine columns. edges[0] is x and edges[9] is x plus
        // the total width.
        double[] edges = new double[10];
        double footer = 0;

        void Segment(double a, double b, double c, double d)
        {
            DetailCurve curve = doc.Create.NewDetailCurve(view, Line.CreateBound(
                new XYZ(Mm(a), Mm(b), 0), new XYZ(Mm(c), Mm(d), 0)));
            curve.LineStyle = gridStyle;
            OverrideGraphicSettings overrides = new OverrideGraphicSettings()
                .SetProjectionLineColor(new Color(0, 0, 0)).SetProjectionLineWeight(1);
            // A view override on each curve repeats the black, weight 1 appearance.
            view.SetElementOverrides(curve.Id, overrides);
            Mark(curve, new Stamp("grid", key));
        }
        void Cell(string text, double cx, double top, double available, ElementId type, string role = "cell")
        {
            // Blank values create no note, so the empty cells of the initial row stay empty.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // The stamp records the cell's width and height budget,
            // which is checked after regeneration.
            TextNoteOptions options = new(type)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Middle
            };
            TextNote note = TextNote.Create(doc, view.Id, new XYZ(Mm(cx), Mm(top), 0), text, options);
            // The budget is the given width and 1 mm less than the band height: 9 mm for the title
            // and 4 mm for other cells.
            Mark(note, new Stamp(role, key, table.Label, available,
                role == "title" ? titleH - 1 : rowH - 1));
            note.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("FENDELOR GeoSite · " + role);
        }
        void CenteredHeading(string label, int start, int end, double top)
        {
            // A heading spans columns start to end-1, with a budget 1 mm narrower than their
            // combined width.
            Cell(label, (edges[start] + edges[end]) / 2, top, edges[end] - edges[start] - 1, types.Head);
        }
        void Footer(string text)
        {
            // Footer lines start 3 mm inside the left frame, with a budget of the table width
            // minus 6 mm by 3.5 mm, and each one steps 4 mm further down.
            Mark(TextNote.Create(doc, view.Id, new XYZ(Mm(x + 3), Mm(footer), 0), text,
                new TextNoteOptions(types.Body)), new Stamp("footer", key, "", total - 6, 3.5));
            footer -= 4;
        }

        // Draw the whole grid, then center each value inside that grid.
        Segment(x, y, x + total, y);
        Segment(x, y - titleH, x + total, y - titleH);
        Segment(x, y, x, bottom);
        Segment(x + total, y, x + total, bottom);
        Cell("CUADRO DE CONSTRUCCIÓN", x + total / 2, y - titleH / 2,
            total - 2, types.Title, "title");
        edges[0] = x;
        for (int i = 0; i < 9; i++)
        {
            edges[i + 1] = edges[i] + widths[i];
        }
        double groupY = y - titleH;
        // Group headings sit in the upper header sub-row. DISTANCIA and V have no subheadings, so
        // they are centred over the full 10 mm header instead.
        CenteredHeading("LADO", 0, 2, groupY - rowH / 2);
        CenteredHeading("RUMBO", 2, 5, groupY - rowH / 2);
        CenteredHeading("DISTANCIA", 5, 6, groupY - headerH / 2);
        CenteredHeading("V", 6, 7, groupY - headerH / 2);
        CenteredHeading("COORDENADAS", 7, 9, groupY - rowH / 2);
        string[] subheads = { "EST", "PV", "N/S", "ÁNGULO", "E/W", "", "", "Y", "X" };
        for (int i = 0; i < 9; i++)
        {
            if (subheads[i].Length > 0)
            {
                CenteredHeading(subheads[i], i, i + 1, groupY - rowH * 1.5);
            }
        }
        // Group boundaries run through the whole header. The inner edges 1, 3, 4 and 8 start at
        // the lower sub-row so that group headings can span their columns.
        foreach (int edge in new[] { 2, 5, 6, 7 })
        {
            Segment(edges[edge], groupY, edges[edge], bottom);
        }
        foreach (int edge in new[] { 1, 3, 4, 8 })
        {
            Segment(edges[edge], groupY - rowH, edges[edge], bottom);
        }
        // Horizontal rules go under the LADO, RUMBO and COORDENADAS headings only.
        foreach ((int a, int b) in new[] { (0, 2), (2, 5), (7, 9) })
        {
            Segment(edges[a], groupY - rowH, edges[b], groupY - rowH);
        }
        // There are row count plus one rules: r = 0 is the bottom of the header and the last one
        // coincides with bottom.
        for (int r = 0; r <= table.Rows.Count; r++)
        {
            Segment(x, groupY - headerH - rowH * r, x + total, groupY - headerH - rowH * r);
        }
        for (int r = 0; r < table.Rows.Count; r++)
        {
            string[] values = Values(table.Rows[r]);
            for (int c = 0; c < 9; c++)
            {
                // Body text is centred in its column, with a budget 1 mm narrower than the column.
                Cell(values[c], edges[c] + widths[c] / 2, groupY - headerH - rowH * (r + 0.5),
                    widths[c] - 1, types.Body);
            }
        }
        // The footer starts 3 mm below the frame.
        footer = bottom - 3;
        Footer(table.Label);
        Footer($"Superficie: {AreaUnits.FormatArea(table.Area)}  Perímetro: {Number(table.Perimeter)} m");
        if (table.Rows.Any(r => r.SourceDistance is not null))
        {
            Footer("Mediciones de fuente conservadas; superficie y perímetro geométricos.");
        }
        foreach (Row row in table.Rows.Where(r => r.IsArc))
        {
            // One footnote per arc explains its CURVA * bearing with length, radius and sweep.
            Footer($"* {row.Side}: arco L={Number(row.Distance)} m; R={Number(row.Radius)} m; Δ={SurveyBearing.Angle(row.Sweep)}");
        }
    }

    /// <summary>
    /// Checks the freshly drawn table. Every stamped cell, title or footer note must fit its stored
    /// budget, and no unstamped text, curve or family instance in the view may overlap any stamped
    /// element's bounding box. Either failure throws, so Generate never reaches its Commit.
    /// </summary>
    private static void Validate(Document doc, View view)
    {
        // Measure after regeneration, not immediately after creation:
        // brand-new text and detail-line model bounds are not guaranteed to be
        // available in the same Revit state as the newly placed element.
        foreach (TextNote t in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .Where(n => Read(n)?.Role is "cell" or "title" or "footer"))
        {
            Stamp stamp = Read(t);
            // Budgets are stored in millimetres and converted to internal units before comparing
            // them with the note's size.
            if (t.Width > Mm(stamp.Width) || t.Height > Mm(stamp.Height))
            {
                throw new InvalidOperationException(
                    $"El texto «{t.Text.Trim()}» supera su celda del cuadro ({UnitUtils.ConvertFromInternalUnits(t.Width, UnitTypeId.Millimeters):F2} × {UnitUtils.ConvertFromInternalUnits(t.Height, UnitTypeId.Millimeters):F2} mm). Se conserva el cuadro anterior.");
            }
        }

        List<BoundingBoxXYZ> tableBoxes = new FilteredElementCollector(doc, view.Id)
            .WhereElementIsNotElementType()
            .Where(e => Read(e) is not null)
            .Select(e => e.get_BoundingBox(view))
            .Where(b => b is not null)
            .ToList();
        // This check protects only manually owned drafting content.
        foreach (Element e in new FilteredElementCollector(doc, view.Id)
            .WhereElementIsNotElementType()
            .Where(e => Read(e) is null && (e is TextNote or CurveElement or FamilyInstance)))
        {
            BoundingBoxXYZ? box = e.get_BoundingBox(view);
            // Overlap uses strict comparisons in X and Y only, so boxes that merely touch along an
            // edge pass.
            if (box is not null && tableBoxes.Any(b =>
                box.Min.X < b.Max.X && box.Max.X > b.Min.X && box.Min.Y < b.Max.Y && box.Max.Y > b.Min.Y))
            {
                throw new InvalidOperationException(
                    "El cuadro se superpone a un elemento manual de la vista de diseño. Reubica ese elemento antes de actualizar; se conserva el cuadro anterior.");
            }
        }
    }
}
