/*
 * Finds survey tables that contain curve-centre rows and turns each block headed by coordinates
 * into a dataset of numbered vertices, arcs and review segments. Read splits the rows at every row
 * that names both coordinate roles and resolves column positions from that row or the row above
 * it. It then hands each block body to ReadBody, which numbers vertices, attaches detail rows to
 * the vertex before them, and checks closure and station order. ReadBody calls ReadArc for each
 * curved side, which tries both rotation directions and keeps the one that fits. Area and
 * perimeter are computed only when no error was recorded.
 */
using System.Linq;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Reads legacy rows which name Norte/Este with V, SIDE, INC, ∆, R and L under "Centro de curva.".
/// </summary>
internal static class GroupedCurveTableReader
{
    /// <summary>
    /// This one test drives table detection, block filtering and the grouping of detail rows.
    /// </summary>
    private static bool IsCenter(string value) => SurveyColumnNames.Key(value) is "CENTRO" or "CENTRODECURVA" or "CURVECENTER";
    private static bool HasCoordinates(List<string> row) => row.Any(value => SurveyColumnNames.Role(value) == "X") && row.Any(value => SurveyColumnNames.Role(value) == "Y");
    /// <summary>
    /// Cells past the end of a short row read as empty, so ragged rows never throw.
    /// </summary>
    private static string Cell(List<string> row, int column) => column < row.Count ? row[column].Trim() : "";

    public static List<DerroteroDataset>? Read(string path, IReadOnlyList<List<string>> rows, string kind, string label)
    {
        // Null means no cell anywhere is a centre marker; otherwise at least one dataset is
        // returned.
        if (!rows.Any(row => row.Any(IsCenter))) return null;
        var datasets = new List<DerroteroDataset>();
        // With starts 3 and 10 in 15 rows, the block bodies are rows 4–9 and 11–14.
        int[] starts = Enumerable.Range(0, rows.Count).Where(index => HasCoordinates(rows[index])).ToArray();
        for (int index = 0; index < starts.Length; index++)
        {
            int headings = starts[index], end = index + 1 < starts.Length ? starts[index + 1] : rows.Count;
            var body = rows.Skip(headings + 1).Take(end - headings - 1).ToList();
            // Blocks with no centre row produce no dataset at all.
            if (!body.Any(row => row.Any(IsCenter))) continue;

            // Encabezado en la primera fila del cuerpo (formato Wiki D1/D3/D4) tiene prioridad
            // sobre la fila anterior, que en tablas compuestas como la D2 es una cabecera de
            // grupo sin nada que ver con las columnas de las curvas.
            List<string> headingsRow = rows[headings], upper = headings > 0 ? rows[headings - 1] : [];
            int Find(string role)
            {
                int column = headingsRow.FindIndex(value => SurveyColumnNames.Role(value) == role);
                return column >= 0 ? column : upper.FindIndex(value => SurveyColumnNames.Role(value) == role);
            }
            int from = Find("FROM"), to = Find("TO"), vertex = Find("V");
            // When there is no FROM column, a SIDE column serves as the station column.
            if (from < 0) from = Find("SIDE");
            int north = Find("Y"), east = Find("X");
            var dataset = new DerroteroDataset { Id = $"{path}:curves:{headings}", Label = label, SourceKind = kind, HasCurveEvidence = true, RequiresReview = true, GroupedCurveUsesXY = SurveyColumnNames.Key(headingsRow[north]) == "Y" && SurveyColumnNames.Key(headingsRow[east]) == "X", SourceCells = rows.Skip(headings).Take(end - headings).Select(row => row.ToList()).ToList() };
            datasets.Add(dataset);
            // The dataset was already added, so a block missing columns still reaches review
            // carrying its error.
            if (from < 0 || to < 0 || vertex < 0) { dataset.Errors.Add("El derrotero con curvas necesita las columnas EST, PV, V, Norte y Este."); continue; }
            ReadBody(dataset, body, from, to, vertex, north, east);
        }
        // This covers no coordinate heading rows at all, or no block containing a centre.
        if (datasets.Count == 0) datasets.Add(new DerroteroDataset { Label = label, SourceKind = kind, HasCurveEvidence = true, RequiresReview = true, Errors = ["Se detectó un centro de curva, pero faltan encabezados de coordenadas. Identifica Norte y Este."], SourceCells = rows.Select(row => row.ToList()).ToList() });
        return datasets;
    }

    private static void ReadBody(DerroteroDataset dataset, List<List<string>> body, int from, int to, int vertex, int north, int east)
    {
        var vertices = new List<(SurveyPoint Point, string From, List<List<string>> Details)>();
        var mapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Positive integer labels are reserved up front, so letter labels never take a number that
        // appears later. For example, labels A, 1, 2 reserve 1 and 2, so A becomes 3.
        var reserved = body.Select(row => Cell(row, vertex)).Select(label => int.TryParse(label, out int n) && n > 0 ? n : 0).ToHashSet();
        int nextNumber = 1;
        foreach (List<string> row in body)
        {
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // An area or surface row ends the body, so totals below the table are not read as
            // vertices.
            if (row.Any(value => SurveyColumnNames.Key(value).StartsWith("AREA") || SurveyColumnNames.Key(value).StartsWith("SUPERFICIE"))) break;
            string arrival = Cell(row, vertex), destination = Cell(row, to), station = Cell(row, from);
            // Centre rows, and rows with no station or target whose vertex is blank or repeats the
            // last label, become details of the previous vertex. Before any vertex exists, such
            // rows fall through to normal parsing.
            if ((row.Any(IsCenter) || (station.Length == 0 && destination.Length == 0 && (arrival.Length == 0 || vertices.Count > 0 && arrival.Equals(vertices[^1].Point.DisplayId, StringComparison.OrdinalIgnoreCase)))) && vertices.Count > 0) { vertices[^1].Details.Add(row); continue; }
            if (arrival.Length == 0) arrival = destination;
            if (!ArrivalSurveyTable.IsIdentifier(arrival) || !CurveTableReader.Number(Cell(row, north), out double northing) || !CurveTableReader.Number(Cell(row, east), out double easting) || destination.Length > 0 && !destination.Equals(arrival, StringComparison.OrdinalIgnoreCase)) { dataset.Errors.Add("Fila de vértice ilegible o inconsistente: " + string.Join(" | ", row)); continue; }
            // El orden explícito tiene prioridad: A y 1B son dos
            // vértices diferentes aunque el alfabeto coincidiera accidentalmente.
            int number;
            if (!mapping.TryGetValue(arrival, out number))
            {
                // A numeric label keeps its own number unless that number is already taken; any
                // other label gets the lowest number that is neither reserved nor mapped.
                if (!int.TryParse(arrival, out number) || number <= 0 || mapping.ContainsValue(number))
                {
                    while (reserved.Contains(nextNumber) || mapping.ContainsValue(nextNumber)) nextNumber++;
                    number = nextNumber++;
                }
                // Repeated labels reuse their mapping, which gives the closing row the number of
                // the first row.
                mapping.Add(arrival, number);
            }
            vertices.Add((new SurveyPoint { Number = number, Label = arrival, EastingMeters = easting, NorthingMeters = northing, Sequence = vertices.Count + 1 }, station, []));
        }
        // A number yields a candidate only if all of its occurrences lie within 0.002 of the first
        // one.
        dataset.ReferenceCandidates = vertices.Select(row => row.Point).GroupBy(point => point.Number).Where(group => group.All(point => SurveyMath.DistanceMeters(group.First(), point) <= .002)).Select(group => group.First().Clone()).ToList();
        // Closure needs at least three corners plus the repeated first vertex, with the same
        // number and within 0.002; the closing row is then dropped from Points.
        if (vertices.Count >= 4 && vertices[0].Point.Number == vertices[^1].Point.Number && SurveyMath.DistanceMeters(vertices[0].Point, vertices[^1].Point) <= .002) dataset.Points = vertices.Take(vertices.Count - 1).Select(item => item.Point).ToList();
        else dataset.Errors.Add("La tabla debe empezar con el vértice de control y cerrar repitiendo sus coordenadas.");

        for (int i = 1; i < vertices.Count; i++)
        {
            SurveyPoint previous = vertices[i - 1].Point;
            var current = vertices[i];
            // Each row's station must name the previous vertex; on a mismatch that side gets no
            // review segment.
            if (!current.From.Equals(previous.DisplayId, StringComparison.OrdinalIgnoreCase)) { dataset.Errors.Add($"No se puede dibujar {current.From} → {current.Point.DisplayId}: falta un extremo anterior legible o la secuencia no coincide."); continue; }
            bool invalidArc = false;
            if (current.Details.Count > 0)
            {
                try { previous.OutgoingArc = ReadArc(previous, current.Point, current.Details, north, east); }
                catch (InvalidOperationException error) { invalidArc = true; dataset.Errors.Add($"{previous.DisplayId} → {current.Point.DisplayId}: {error.Message}"); }
            }
            // A side whose arc failed is still listed, flagged as invalid.
            dataset.ReviewSegments.Add(new TraverseReviewSegment(previous.Clone(), current.Point.Clone(), invalidArc));
        }

        // Any error, including an unclosed table or a bad arc, skips validation, area and
        // perimeter.
        if (dataset.Errors.Count > 0) return;
        try { SurveyMath.Validate(dataset.Points); dataset.CalculatedAreaSquareMeters = SurveyMath.AreaSquareMeters(dataset.Points); dataset.CalculatedPerimeterMeters = SurveyMath.PerimeterMeters(dataset.Points); }
        catch (InvalidOperationException error) { dataset.Errors.Add(error.Message); }
    }

    private static SurveyArc ReadArc(SurveyPoint start, SurveyPoint end, List<List<string>> details, int north, int east)
    {
        // Exactly one centre row is accepted, read from the same northing and easting columns as
        // the vertices.
        var center = details.Where(row => row.Any(IsCenter)).ToList();
        if (center.Count != 1 || !CurveTableReader.Number(Cell(center[0], east), out double centerEast) || !CurveTableReader.Number(Cell(center[0], north), out double centerNorth)) throw new InvalidOperationException("Faltan las coordenadas del centro de curva.");
        // Radius, length and delta are searched in the joined detail text, so their column
        // positions do not matter.
        string content = string.Join(" ", details.SelectMany(row => row));
        double? radius = ReadNumber(content, "(?:RADIO|RADIUS)");
        double? length = ReadNumber(content, @"(?:LONG\.?\s*(?:DE\s+)?CURVA|LONGITUD(?:\s+DE\s+CURVA)?)");
        var deltaMatch = System.Text.RegularExpressions.Regex.Match(content, @"(?:DELTA|Δ|∆)\s*[:=]?\s*(\d+(?:[.,]\d+)?)\s*°(?:\s*(\d+)\s*['′])?(?:\s*(\d+(?:[.,]\d+)?)\s*[\""″])?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // For example, 12° 30' 36" gives 12 + 0.5 + 0.01 = 12.51 degrees.
        double? delta = deltaMatch.Success ? Decimal(deltaMatch.Groups[1].Value) + Decimal(deltaMatch.Groups[2].Value) / 60d + Decimal(deltaMatch.Groups[3].Value) / 3600d : null;
        if (length is null && delta is null) throw new InvalidOperationException("Indica delta o longitud de curva para distinguir los dos sentidos del arco.");
        var arc = new SurveyArc { EndPointNumber = end.Number, CenterEastingMeters = centerEast, CenterNorthingMeters = centerNorth, ReportedRadiusMeters = radius, ReportedLengthMeters = length };
        List<bool> matches = [];
        SurveyArc? original = start.OutgoingArc;
        try
        {
            // Resolve receives the candidate through start.OutgoingArc; the finally block restores
            // the earlier value even if Resolve throws.
            start.OutgoingArc = arc;
            foreach (bool clockwise in new[] { false, true })
            {
                arc.Clockwise = clockwise;
                // A direction fits when Resolve succeeds and, if a delta is given, the absolute
                // sweep is within 0.1° of it.
                try { SurveyArcMath.Geometry geometry = SurveyArcMath.Resolve(start, end); if (delta is null || Math.Abs(Math.Abs(geometry.Sweep) * 180d / Math.PI - delta.Value) <= .1) matches.Add(clockwise); }
                catch (InvalidOperationException) { }
            }
        }
        finally { start.OutgoingArc = original; }
        // Both zero fits and two fits are rejected.
        if (matches.Count != 1) throw new InvalidOperationException("Centro, radio, delta o longitud inconsistentes, o sentido ambiguo. Revisa el original.");
        arc.Clockwise = matches[0];
        return arc;
    }

    private static double? ReadNumber(string content, string label)
    {
        // Área queda fuera de la expresión: la longitud de un arco no se confunde
        // con campos de área de Autodesk/Autocad.
        var match = System.Text.RegularExpressions.Regex.Match(content, label + @"\s*[:=]?\s*(\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? Decimal(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// An empty optional group, such as missing minutes, counts as zero, and a decimal comma is
    /// accepted.
    /// </summary>
    private static double Decimal(string value) => value.Length == 0 ? 0 : double.Parse(value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
}
