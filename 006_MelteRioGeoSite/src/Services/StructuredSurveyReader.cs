/*
 * Turns a grid of text cells into polygon survey datasets, one per header row that names point,
 * north and east columns. Each section's rows become distinct vertices and per-leg observations,
 * which build an editable leg table and a number/north/east table that DerroteroTableReader parses
 * into points. Those points then get their source labels back, area and perimeter are computed
 * when validation passes, and inconsistencies become warnings or errors instead of changes to the
 * source cells.
 */
using System.Text.RegularExpressions;
using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;

/// <summary>Lee un levantamiento ordenado con o sin punto de cierre.</summary>
public static class StructuredSurveyReader
{
    /// <summary>
    /// Returns null when the grid has any center or radius column, has no header, or yields no
    /// dataset; otherwise returns one dataset per header section.
    /// </summary>
    public static List<DerroteroDataset>? TryRead(string path, IReadOnlyList<List<string>> rows, string kind, string title)
    {
        if (rows.Any(r => r.Any(c => SurveyColumnNames.Role(c) == "CX" || SurveyColumnNames.Role(c) == "CY" || SurveyColumnNames.Role(c) == "RADIUS"))) return null;
        // A header is any row with cells whose roles are V, Y and X; each header's section runs
        // until the next header or the end of the grid.
        var headers = rows.Select((row, index) => (row, index)).Where(p => p.Item1.Any(c => SurveyColumnNames.Role(c) == "V") && p.Item1.Any(c => SurveyColumnNames.Role(c) == "Y") && p.Item1.Any(c => SurveyColumnNames.Role(c) == "X")).ToList();
        // A blank cell or a lone hyphen, en dash or em dash counts as no value.
        static bool Missing(string text) => string.IsNullOrWhiteSpace(text) || text.Trim() is "-" or "—" or "–";
        if (headers.Count == 0) return null;
        var output = new List<DerroteroDataset>();
        for (var headerNumber = 0; headerNumber < headers.Count; headerNumber++)
        {
            var header = headers[headerNumber]; var end = headerNumber + 1 < headers.Count ? headers[headerNumber + 1].index : rows.Count;
            int CI(string role) => header.row.FindIndex(c => SurveyColumnNames.Role(c) == role);
            // CI gives -1 for an absent role, and Cell then reads that column as empty in every
            // row.
            var id = CI("V"); var y = CI("Y"); var x = CI("X"); var side = CI("SIDE"); var from = CI("FROM"); var to = CI("TO"); var bear = CI("BEARING"); var dist = CI("DIST"); var angle = CI("ANGLE"); var first = CI("DIR1"); var last = CI("DIR2");
            // Without explicit DIR1/DIR2 columns, a DIR column just left or right of ANGLE is
            // used; for a header [DIR, ANGLE, DIR], first becomes 0 and last becomes 2.
            if (angle >= 0) { if (first < 0 && angle > 0 && SurveyColumnNames.Role(header.row[angle - 1]) == "DIR") first = angle - 1; if (last < 0 && angle + 1 < header.row.Count && SurveyColumnNames.Role(header.row[angle + 1]) == "DIR") last = angle + 1; }
            // Blank rows are dropped, and reading stops at the first row whose joined Key text
            // starts with a summary word such as TOTAL or AREA.
            var data = rows.Skip(header.index + 1).Take(end - header.index - 1).Where(r => !r.All(string.IsNullOrWhiteSpace)).TakeWhile(r => !Regex.IsMatch(SurveyColumnNames.Key(string.Join(" ", r)), "^(AREA|TOTAL|PERIMETRO|SUPERFICIE|NOTA|OBSERVACION)")).ToList();
            var invalidRows = data.Select((row, index) => (row, index)).Where(p => !ArrivalSurveyTable.IsIdentifier(Cell(p.row, id))).ToList();
            // The reported row is 1-based in the whole grid: a header at index 3 followed directly
            // by the bad row gives 3 + 0 + 2 = 5. This review dataset copies every grid row, not
            // only the section.
            if (invalidRows.Count > 0) { output.Add(new DerroteroDataset { Label = title, SourceKind = kind, RequiresReview = true, NeedsColumnMapping = true, SourceCells = rows.Select(r => r.ToList()).ToList(), Errors = invalidRows.Select(p => $"Fila {header.index + rows.Skip(header.index + 1).TakeWhile(r => !ReferenceEquals(r, p.row)).Count() + 2}: falta el nombre del punto o contiene caracteres no admitidos. Se conserva la fila original.").ToList() }); continue; }
            // Vertices are unique by label in first-appearance order, and the first row's
            // coordinates win, so a closing row repeating V1 adds nothing.
            var vertices = new List<Vertex>(); foreach (var row in data) { var pid = Label(Cell(row, id)); if (vertices.All(v => v.Id != pid)) vertices.Add(new Vertex(pid, Cell(row, y), Cell(row, x))); }
            // A section with fewer than three distinct points produces no dataset and no message.
            if (vertices.Count < 3) continue;
            // repeatedClosure needs a surplus row whose label matches the first row.
            // duplicateClosure also covers a first row with no bearing, distance or angle, where
            // absent columns count as missing; rows are then read as arrivals.
            var repeatedClosure = data.Count > vertices.Count && Label(Cell(data[0], id)) == Label(Cell(data[^1], id)); var duplicateClosure = repeatedClosure || (data.Count > 0 && Missing(Cell(data[0], bear)) && Missing(Cell(data[0], dist)) && Missing(Cell(data[0], angle)));
            // When there is no FROM column but SIDE and TO both exist, SIDE supplies the departure
            // station.
            var observations = new List<Observation>(); var warnings = new List<string>(); if (from < 0 && side >= 0 && to >= 0) from = side;
            // A station-occupancy column may identify each record with P1..P9,
            // while recognized V coordinates are V1..Vn. We use the full record
            // cycle only when the number sets are otherwise identical; never
            // guess for an arbitrary one-way reordering.
            var orderedNumbers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The mapping is tried only when exactly one row, the repeated closure, exceeds the
            // distinct vertices.
            if (duplicateClosure && repeatedClosure && data.Count == vertices.Count + 1 && from >= 0 && to >= 0)
            {
                var sourceSides = data.Skip(1).Select(row => (from: Label(Cell(row, from)), to: Label(Cell(row, to)), id: Label(Cell(row, id)))).ToList();
                // These checks require one closed cycle: every station occurs once as a start and
                // once as an end, and each row's end is the next row's start, wrapping from last
                // to first.
                if (sourceSides.All(p => p.from.Length > 0 && p.to.Length > 0)
                    && sourceSides.Select(p => p.from).Distinct().Count() == vertices.Count
                    && sourceSides.Select(p => p.to).Distinct().Count() == vertices.Count
                    && sourceSides.Select((p, i) => p.to == sourceSides[(i + 1) % sourceSides.Count].from).All(ok => ok))
                {
                    // Each arrival station maps to the V label on its own row; a row P1→P2
                    // labelled V2 maps P2 to V2.
                    foreach (var pair in sourceSides) orderedNumbers[pair.to] = pair.id;
                    // If two stations map to the same V label, the mapping is dropped and stations
                    // are used unchanged.
                    if (orderedNumbers.Values.Distinct().Count() != vertices.Count) orderedNumbers.Clear();
                    if (orderedNumbers.Count > 0 && orderedNumbers.Any(p => p.Key != p.Value)) warnings.Add("Las estaciones EST/PV y los números V usan identificadores distintos. Se asociaron por el ciclo completo de filas; las columnas originales se conservan.");
                }
            }
            for (var index = 0; index < data.Count; index++)
            {
                // A BEARING column is split into direction, angle and direction; otherwise the
                // separate DIR1/ANGLE/DIR2 cells are used. Rows with neither distance nor angle,
                // such as a coordinate-only opening row, give no observation.
                var row = data[index]; var (first2, angle2, last2) = bear >= 0 ? ArrivalSurveyTable.SplitBearing(Missing(Cell(row, bear)) ? "" : Cell(row, bear)) : (Cell(row, first), Missing(Cell(row, angle)) ? "" : Cell(row, angle), Cell(row, last)); var distance = Missing(Cell(row, dist)) ? "" : Cell(row, dist); if (Missing(distance) && Missing(angle2)) continue;
                var explicitFrom = Cell(row, from).Trim(); var explicitTo = Cell(row, to).Trim();
                if (orderedNumbers.Count > 0) { explicitFrom = orderedNumbers.GetValueOrDefault(Label(explicitFrom), explicitFrom); explicitTo = orderedNumbers.GetValueOrDefault(Label(explicitTo), explicitTo); }
                // Some surveys store the joint "from-to" in the CHECKED/LADO
                // column while the bearing and number columns contain their
                // separate parts. Honor that layout directly.
                if (explicitFrom.Length == 0 && explicitTo.Length == 0 && side >= 0)
                {
                    var sideText = Cell(row, side).Trim();
                    // Each ordered pair of distinct vertices is joined with each separator, and
                    // whitespace is removed on both sides, so "V1 - V2" matches V1-V2. Two or more
                    // matches, or none, leave the row to the positional rule below.
                    var sidePairs = vertices.SelectMany(start => vertices, (start, finish) => (start, finish)).Where(a => a.start.Id != a.finish.Id && new[] { "-", "–", "—", "−", "/", "\\", " " }.Any(separator => Regex.Replace(sideText, @"\s+", "") == Regex.Replace(a.start.Id + separator + a.finish.Id, @"\s+", ""))).Select(a => (a.start.Id, a.finish.Id)).ToList();
                    if (sidePairs.Count == 1) { (explicitFrom, explicitTo) = sidePairs[0]; }
                }
                var current = Label(Cell(row, id)); var idx = vertices.FindIndex(v => v.Id == current);
                // In arrival mode a row is the leg from the previous vertex to itself, wrapping so
                // that index 0 of four vertices takes vertex 3; otherwise it runs from itself to
                // the next vertex.
                if (explicitFrom.Length == 0 && explicitTo.Length == 0) { if (duplicateClosure) { if (index == 0) continue; explicitFrom = vertices[(idx + vertices.Count - 1) % vertices.Count].Id; explicitTo = current; } else { explicitFrom = current; explicitTo = vertices[(idx + 1) % vertices.Count].Id; } }
                observations.Add(new Observation(Label(explicitFrom), Label(explicitTo), first2, angle2, last2, distance));
            }
            // With exactly one observation per start point, vertices are reordered by following
            // From→To from the first vertex; the new order is kept only if it visits every vertex
            // and returns to the start.
            if (observations.Count == vertices.Count && observations.GroupBy(o => o.From).All(g => g.Count() == 1))
            { var ordered = new List<Vertex>(); var next = vertices[0].Id; while (ordered.Count < vertices.Count) { var v = vertices.FirstOrDefault(v => v.Id == next); if (v is null || ordered.Any(p => p.Id == v.Id)) break; ordered.Add(v); next = observations.FirstOrDefault(o => o.From == next)?.To ?? ""; } if (ordered.Count == vertices.Count && next == ordered[0].Id) vertices = ordered; }
            // The opening row holds only the first vertex, in the three trailing columns; each
            // later row is the leg to the next vertex, the last one back to the start, with empty
            // measurements when no observation matches.
            var leg = ArrivalSurveyTable.Empty(); leg.Rows.Add("", "", "", "", "", "", vertices[0].Id, vertices[0].Y, vertices[0].X);
            for (var i = 0; i < vertices.Count; i++) { var v1 = vertices[i]; var v2 = vertices[(i + 1) % vertices.Count]; var all = observations.Where(o => o.From == v1.Id && o.To == v2.Id).ToList(); var o = all.FirstOrDefault(); if (all.Count > 1) warnings.Add($"{v1.Id}–{v2.Id}: varias mediciones en la fuente; se conserva la primera y la tabla original."); leg.Rows.Add(v1.Id, v2.Id, o?.First ?? "", o?.Angle ?? "", o?.Last ?? "", o?.Distance ?? "", v2.Id, v2.Y, v2.X); }
            // Observations that do not join two consecutive vertices stay out of the leg table and
            // are only reported.
            foreach (var o in observations.Where(o => !vertices.Select((v, i) => (v.Id, next: vertices[(i + 1) % vertices.Count].Id)).Contains((o.From, o.To)))) warnings.Add($"Tramo {o.From}–{o.To}: no coincide con la secuencia; se conserva en los datos de origen.");
            // The final leg then shows the closing row's own coordinates, so a source closure that
            // differs from the opening point remains visible.
            if (repeatedClosure) { leg.Rows[^1][7] = Cell(data[^1], y); leg.Rows[^1][8] = Cell(data[^1], x); }
            var numbers = new Dictionary<string, int>();
            // Use a recognized field-book/point numeral only when it is
            // unambiguous. A source may label its cycle P1..P9, while its V
            // column is V1..Vn; those records can share one number column until
            // the user explicitly selects the better V/point designation.
            var usedNumbers = new HashSet<int>();
            foreach (var pointLabel in vertices)
            {
                // Labels such as "12", "P3" or "V7" give their numeral, but only the first vertex
                // claiming each positive number keeps it.
                var recognized = Regex.Match(pointLabel.Id, @"^[PV]?(\d+)$");
                if (recognized.Success && int.TryParse(recognized.Groups[1].Value, out var number) && number > 0 && usedNumbers.Add(number)) numbers[pointLabel.Id] = number;
            }
            var nextNumber = 1;
            foreach (var pointLabel in vertices)
            {
                if (numbers.ContainsKey(pointLabel.Id)) continue;
                while (usedNumbers.Contains(nextNumber)) nextNumber++;
                numbers[pointLabel.Id] = nextNumber;
                usedNumbers.Add(nextNumber);
            }
            // Y is written under NORTE and X under ESTE, keyed by the vertex number assigned
            // above.
            var coords = new List<List<string>> { new() { "V", "NORTE", "ESTE" } }; coords.AddRange(vertices.Select(v => new List<string> { numbers[v.Id].ToString(), v.Y, v.X }));
            // With several header sections, titles get a 1-based section suffix.
            var dataset = DerroteroTableReader.ReadRowsCore(path, coords, kind, headers.Count > 1 ? $"{title} {headerNumber + 1}" : title).Single();
            // Each point gets its source label back through its number and takes its 1-based
            // position in the vertex order as its sequence.
            foreach (var point in dataset.Points) { point.Label = vertices.First(v => numbers[v.Id] == point.Number).Id; point.Sequence = vertices.FindIndex(v => v.Id == point.Label) + 1; }
            // Area and perimeter are computed only when every vertex became a point; a successful
            // validation clears prior errors, and a failure message is added once.
            if (dataset.Points.Count == vertices.Count)
            {
                // Per-leg distances connect the same vertices supplied in the
                // coordinates that seed the individual derrotero viewer. Keep
                // those separate and calculate the total from the same ordered
                // coordinate path rather than by summing both representations.
                try { var ordered = SurveyMath.OrderPoints(dataset.Points); SurveyMath.Validate(ordered); dataset.Errors.Clear(); dataset.CalculatedAreaSquareMeters = SurveyMath.AreaSquareMeters(ordered); dataset.CalculatedPerimeterMeters = SurveyMath.PerimeterMeters(ordered); } catch (InvalidOperationException error) { if (!dataset.Errors.Contains(error.Message)) dataset.Errors.Add(error.Message); }
            }
            // Unlike the invalid-row case, only this section, including its header, is kept as
            // source cells.
            dataset.SourceCells = rows.Skip(header.index).Take(end - header.index).Select(r => r.ToList()).ToList();
            // A row repeating an earlier label is reported, except a final row that returns to the
            // first vertex.
            var rejected = data.Select((row, index) => (row, index)).Where(p => p.index != data.Count - 1 || Label(Cell(p.row, id)) != vertices[0].Id).Where(p => data.Take(p.index).Any(prior => Label(Cell(prior, id)) == Label(Cell(p.row, id)))).Select(p => p.row).ToList();
            foreach (var rejectedRow in rejected) dataset.Errors.Add($"El punto «{Label(Cell(rejectedRow, id))}» aparece más de una vez fuera del cierre. Revisa las filas originales.");
            // Afterwards each source leg distance is compared with the coordinate distance; a
            // difference above 0.005 m warns, so 25.000 against 25.004 passes and 25.010 does not.
            dataset.EditableArrivalRows = leg.Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList(); SurveySourceMeasurements.Attach(dataset.Points, dataset.EditableArrivalRows);
            // A source distance column may be stale relative to its
            // independent bearing and recognized vertex coordinates. Never
            // ignore that disagreement because the solver does not use it;
            // offer it for review rather than rewriting source data silently.
            foreach (var generatedLeg in dataset.Points.Where(p => p.SourceLeg is not null)) { var sourceLeg = generatedLeg.SourceLeg!; var endPoint = dataset.Points.First(p => p.DisplayId == sourceLeg.EndLabel); if (DerroteroTableReader.TryNumber(sourceLeg.Distance, out var sourceDistance)) { var calculated = SurveyMath.DistanceMeters(generatedLeg, endPoint); if (Math.Abs(sourceDistance - calculated) > 0.005) dataset.Warnings.Add($"Tramo {generatedLeg.DisplayId}–{endPoint.DisplayId}: distancia de origen {sourceDistance:0.###} m; según coordenadas {calculated:0.###} m. Se conservan ambos datos; revisa la fuente."); } }
            // The count covers distinct vertices only, never the repeated closing row.
            dataset.DetectedVertexCount = vertices.Count;
            // A source row that returns to V1 is source data, not an extra
            // survey leg; the opening vertex is marked as the closing point.
            if (repeatedClosure) dataset.ExplicitClosingPoint = numbers[vertices[0].Id];
            // Any warning or error marks the dataset for review.
            dataset.Warnings.AddRange(warnings); dataset.RequiresReview = dataset.Warnings.Count > 0 || dataset.Errors.Count > 0; output.Add(dataset);
        }
        return output.Count > 0 ? output : null;
    }
    /// <summary>
    /// A negative or out-of-range column reads as empty, which also covers rows shorter than the
    /// header.
    /// </summary>
    internal static string Cell(List<string> row, int col) => col < 0 || col >= row.Count ? "" : row[col];
    internal static string Label(string raw) => ArrivalSurveyTable.Label(raw);
    /// <summary>
    /// Coordinates stay as raw text; parsing happens when the coordinate table is read.
    /// </summary>
    private sealed record Vertex(string Id, string Y, string X);
    private sealed record Observation(string From, string To, string First, string Angle, string Last, string Distance);
}
