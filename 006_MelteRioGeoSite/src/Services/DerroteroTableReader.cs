/*
 * Reads boundary survey tables (derroteros) from grids of cell text or from OCR word boxes, and
 * turns each table into a DerroteroDataset holding source rows, points, errors and warnings. Grid
 * rows go first to a structured reader and then to a curve reader. Failing both, header rows are
 * detected and each section under a header is parsed as coordinates or handed to the bearing
 * traverse service, then checked geometrically. For OCR, each page is read once per engine and
 * once per candidate. Each read is ranked with the Score tuples, and the highest-ranked read is
 * kept for the page. MapColumns lets an operator pick columns and a unit factor when no header can
 * be identified.
 */
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Stateless static reader: every method works only on its arguments and the datasets it builds,
/// and the tolerance constant is the only shared value.
/// </summary>
public static class DerroteroTableReader
{
    // 5 mm de tolerancia entre coordenadas.
    private const double CoordinateToleranceMeters = 0.005;
    /// <summary>
    /// The structured survey reader gets the first attempt; ReadRowsCore runs only when that reader
    /// returns null.
    /// </summary>
    public static List<DerroteroDataset> ReadRows(string path, IReadOnlyList<List<string>> rows, string sourceKind, string defaultLabel = "Derrotero") => StructuredSurveyReader.TryRead(path, rows, sourceKind, defaultLabel) ?? ReadRowsCore(path, rows, sourceKind, defaultLabel);
    internal static List<DerroteroDataset> ReadRowsCore(string path, IReadOnlyList<List<string>> rows, string sourceKind, string defaultLabel)
    {
        // A curve table takes precedence: any non-null result is returned as is, without header
        // detection.
        var curve = CurveTableReader.ReadRows(path, rows, sourceKind);
        if (curve != null) return curve;
        // Every row that IdentifyColumns accepts counts as a header. Each header opens a table
        // section that runs to the next header or to the end of the rows, so one sheet can yield
        // several datasets.
        var headers = new List<(int Index, Columns Columns)>();
        for (var i = 0; i < rows.Count; i++)
        {
            var columns = IdentifyColumns(rows[i]);
            if (columns != null) headers.Add((i, columns));
        }
        // No header found: the input can only be read by shape, or else it is returned for manual
        // column mapping.
        if (headers.Count == 0)
        {
            // Headerless shape test: at least three rows, and every row has at least three cells
            // whose second and third cells parse as numbers. Example: "1 | 4500.10 | 2300.20" is
            // read as point 1, north 4500.10, east 2300.20.
            if (rows.Count >= 3 && rows.All(r => r.Count >= 3 && TryNumber(r[1], out _) && TryNumber(r[2], out _)))
            {
                // A synthetic header V | NORTE | ESTE is prepended so the structured reader can
                // try the rows. When it yields nothing, ParseTable reads the bare rows with north
                // at index 1 and east at index 2.
                var inferred = new List<List<string>> { new() { "V", "NORTE", "ESTE" } };
                inferred.AddRange(rows.Select(r => r.ToList()));
                var imported = StructuredSurveyReader.TryRead(path, inferred, sourceKind, defaultLabel)?.SingleOrDefault()
                    ?? ParseTable(path, rows, new Columns { Point = 0, East = 2, North = 1 }, sourceKind, defaultLabel, "", 0);
                // The assumed column order is only a guess from the shape of the rows, so the
                // result is flagged and the warning goes first in the list.
                imported.RequiresReview = true;
                imported.Warnings.Insert(0, "Sin encabezados: se interpretó Punto | Norte | Este. Confirma el orden de columnas.");
                return new() { imported };
            }
            // Fallback dataset: no points, NeedsColumnMapping set, the raw cells kept, and one
            // source row per input row numbered from 1 with its cells joined by " | ", so the user
            // can assign columns by hand.
            return new() { new DerroteroDataset { Id = Path.GetFileName(path), Label = defaultLabel, SourceKind = sourceKind, RequiresReview = true, NeedsColumnMapping = true, SourceCells = rows.Select(r => r.ToList()).ToList(), Errors = new() { "No se identificaron encabezados únicos de Este/Norte. No se presupone el orden de coordenadas." }, Rows = rows.Select((r, i) => new DerroteroSourceRow { SourceRowNumber = i + 1, RawText = string.Join(" | ", r) }).ToList() } };
        }
        var results = new List<DerroteroDataset>();
        for (var h = 0; h < headers.Count; h++)
        {
            // Section end: the index of the next header, or the row count for the last header.
            var end = h + 1 < headers.Count ? headers[h + 1].Index : rows.Count;
            // Title search: the up to five rows just above the header. The last one containing
            // DERROTERO becomes the title, which ParseTable mines for an NC number and a reported
            // area.
            var title = ""; for (var back = Math.Max(0, headers[h].Index - 5); back < headers[h].Index; back++) if (IsTableTitle(string.Join(" ", rows[back]))) title = string.Join(" ", rows[back]);
            var data = new List<List<string>>();
            for (var i = headers[h].Index + 1; i < end; i++)
            {
                // Blank rows are skipped. A DERROTERO row stops the section early, so the title of
                // a following table is not parsed as data.
                if (rows[i].All(string.IsNullOrWhiteSpace)) continue;
                if (IsTableTitle(string.Join(" ", rows[i]))) break;
                data.Add(rows[i]);
            }
            // East < 0 only when IdentifyColumns accepted a bearing-and-distance header with no
            // coordinates, so such sections become relative traverses. With several headers the
            // labels are numbered ("Derrotero 1", "Derrotero 2"). The row offset is the header
            // index plus one: a header at index 4 numbers its first data row 6, which is its
            // 1-based position when no blank row intervenes.
            var dataset = headers[h].Columns.East < 0 ? BearingTraverseService.Read(path, data, headers[h].Columns.Bearing, headers[h].Columns.Distance, title, sourceKind == "OCR") : ParseTable(path, data, headers[h].Columns, sourceKind, headers.Count > 1 ? $"{defaultLabel} {h + 1}" : defaultLabel, title, headers[h].Index + 1);
            // Control annotations are searched only in the rows above the header, at most five.
            // Example: a header at index 2 gives Skip(0).Take(2), which is rows 0 and 1.
            AttachControlReference(dataset, rows.Skip(Math.Max(0, headers[h].Index - 5)).Take(Math.Min(5, headers[h].Index)).Select(row => string.Join(" ", row)));
            var headerColumns = headers[h].Columns;
            // An editable arrival table is built only for bearing-derived datasets that have at
            // least three points and exactly one data row per point, so data[i] lines up with the
            // leg that starts at point i.
            if (dataset.RelativeFromBearings && dataset.Points.Count >= 3 && data.Count == dataset.Points.Count)
            {
                // Solo editable; los puntos no se recalculan.
                var arrival = ArrivalSurveyTable.Empty(); var first = dataset.Points[0]; arrival.Rows.Add("", "", "", "", "", "", first.DisplayId, first.NorthingMeters.ToString("R", System.Globalization.CultureInfo.InvariantCulture), first.EastingMeters.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                // The first arrival row carries only the starting point. Each following row
                // describes the leg from point i to point i+1 and stores the end point's
                // coordinates as round-trip "R" strings in the invariant culture.
                for (var i = 0; i < dataset.Points.Count; i++)
                {
                    // The modulo closes the ring: with four points, i = 3 pairs the last point
                    // with point 0.
                    var a = dataset.Points[i]; var b = dataset.Points[(i + 1) % dataset.Points.Count];
                    // The bearing cell is split into the Direction, Angle and Direction2 parts
                    // that fill the arrival columns. The distance cell is copied unchanged.
                    var heading = ArrivalSurveyTable.SplitBearing(Cell(data[i], headerColumns.Bearing));
                    arrival.Rows.Add(a.DisplayId, b.DisplayId, heading.Direction, heading.Angle, heading.Direction2, Cell(data[i], headerColumns.Distance), b.DisplayId, b.NorthingMeters.ToString("R", System.Globalization.CultureInfo.InvariantCulture), b.EastingMeters.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
                // Each DataRow's ItemArray is flattened to strings, with null values becoming
                // empty strings.
                dataset.EditableArrivalRows = arrival.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList();
                // SourceCells is narrowed to the header row plus its own section, replacing the
                // full set of rows.
                dataset.SourceCells = rows.Skip(headers[h].Index).Take(end - headers[h].Index).Select(r => r.ToList()).ToList();
            }
            // Cross-check for coordinate tables whose header also has segment-id, bearing and
            // distance columns (but no end coordinates). Each row whose id cell parses as a
            // from/to segment is passed on as evidence; rows that do not parse are left out.
            if (!headerColumns.IsSegment && headerColumns.SegmentIds >= 0 && headerColumns.Bearing >= 0 && headerColumns.Distance >= 0)
            {
                var evidence = new List<(int From, int To, string Bearing, string Distance)>();
                foreach (var row in data)
                    if (SurveyTextSyntax.TrySegment(Cell(row, headerColumns.SegmentIds), out var from, out var to))
                        evidence.Add((from, to, Cell(row, headerColumns.Bearing), Cell(row, headerColumns.Distance)));
                TraverseEvidenceValidator.Compare(dataset, evidence);
            }
            // Any warning from the parse, the traverse read or the evidence comparison forces
            // review.
            if (dataset.Warnings.Count > 0) dataset.RequiresReview = true;
            results.Add(dataset);
        }
        return results;
    }

    /// <summary>
    /// For each page, the baseline read uses the page's own words. Every candidate (another engine
    /// or preprocessing of the same page) then competes with it, and the one best list per page is
    /// kept. Score tuples compare element by element from left to right.
    /// </summary>
    public static List<DerroteroDataset> ReadOcr(string path, IReadOnlyList<OcrPage> pages)
    {
        var results = new List<DerroteroDataset>();
        foreach (var page in pages)
        {
            var best = ReadOcrPair(path, new[] { page });

            foreach (var candidate in page.Candidates)
            {
                // Candidates without words are skipped; a candidate can still compete through its
                // reconstructed cells only if it has words.
                if (candidate.Words.Count == 0) continue;
                // The candidate page keeps the page's size, language, scale and alternative-engine
                // words, but replaces the text, words, engine and preprocessing with the
                // candidate's own.
                var candidatePage = new OcrPage { PageNumber = page.PageNumber, Width = page.Width, Height = page.Height, Text = candidate.Text, Words = candidate.Words, Engine = candidate.Engine, Preprocessing = candidate.Preprocessing, AlternativeWords = page.AlternativeWords, AlternativeEngine = page.AlternativeEngine, Language = page.Language, Scale = page.Scale };
                var alternatives = ReadOcrPair(path, new[] { candidatePage });

                // La reconstrucción por celdas compite con la lectura espacial del mismo candidato.
                if (candidate.Cells is { Count: > 0 })
                {
                    // Reconstructed cells go through the full grid path (structured, curve, header
                    // or shape) under the OCR source kind.
                    var cellAlternatives = ReadRows(path, candidate.Cells, "OCR", $"Tabla reconstruida · página {page.PageNumber}");
                    foreach (var alternative in cellAlternatives)
                    {
                        alternative.SourceCells = candidate.Cells.Select(row => row.ToList()).ToList();
                        alternative.SourcePageNumber = page.PageNumber;
                        alternative.OcrEvidence = candidate.Text;
                        for (var header = 0; header < candidate.Cells.Count; header++)
                        {
                            // Looks for a header cell that normalizes to a vertex keyword, then
                            // collects the ids below it that look like "P12" or "12", dropping the
                            // P before parsing.
                            var point = candidate.Cells[header].FindIndex(c => { var n = Normalize(c); return n is "V" or "VERTICE" or "PUNTO" or "VERTEX" or "POINT"; });
                            if (point < 0) continue;
                            var points = candidate.Cells.Skip(header + 1).Where(c => point < c.Count).Select(c => c[point].Trim()).Where(c => Regex.IsMatch(c, "^[Pp]?\\d+$")).Select(c => int.Parse(c.TrimStart('P', 'p'))).ToList();
                            // The first header row yielding at least three ids decides. Example:
                            // ids 1,2,3,4,1 give four distinct vertices and closing point 1; with
                            // exactly three ids no closing point is recorded.
                            if (points.Count >= 3)
                            {
                                alternative.DetectedVertexCount = points.Distinct().Count();
                                if (points.Count > 3 && points[0] == points[^1]) alternative.ExplicitClosingPoint = points[0];
                                break;
                            }
                        }
                        alternative.Warnings.Add("Reconstrucción por celdas: confirma los encabezados, los dígitos y la relación entre extremos de tramo. No se supone un orden Este/Norte.");
                    }
                    // The cell reconstruction replaces the spatial read only when it scores
                    // strictly higher; on a tie the spatial read is kept.
                    if (Score(cellAlternatives).CompareTo(Score(alternatives)) > 0) alternatives = cellAlternatives;
                }
                // The previous best is kept so the disagreement check below can compare against
                // it.
                var previous = best;
                if (Score(alternatives).CompareTo(Score(best)) > 0) best = alternatives;
                foreach (var table in best.Where(t => t.IsValid))
                {
                    // A valid table in the current best is warned when another valid read (the
                    // earlier best or this candidate's reads) has the same point numbers in the
                    // same order, but some paired point lies more than 0.002 m away. A table
                    // compared with itself has zero distance and adds nothing.
                    if (previous.Concat(alternatives).Any(other => other.IsValid && other.Points.Select(p => p.Number).SequenceEqual(table.Points.Select(p => p.Number)) && other.Points.Zip(table.Points).Any(pair => SurveyMath.DistanceMeters(pair.First, pair.Second) > 0.002)))
                        table.Warnings.Add("Otras lecturas completas discrepan sobre las coordenadas. Contrasta las filas con la imagen antes de confirmar.");
                }
            }
            // Una sola lectura final por página.
            results.AddRange(best);
        }
        // Only when more than one page was read and at least one valid table exists are empty
        // placeholders that ask for column mapping dropped.
        if (pages.Count > 1 && results.Any(t => t.IsValid)) results.RemoveAll(t => t.NeedsColumnMapping && t.Points.Count == 0);
        return results;
    }

    /// <summary>
    /// Reads one page per engine. Each read is first scored with OcrCoordinateQuality. Each read's
    /// precision anomalies are then blocked unless the other read corroborates them, and the winner
    /// is picked with the quality-aware Score.
    /// </summary>
    private static List<DerroteroDataset> ReadOcrPair(string path, IReadOnlyList<OcrPage> pages)
    {
        var results = new List<DerroteroDataset>();
        foreach (var page in pages)
        {
            var best = ReadOcrPass(path, new[] { page });
            var quality = OcrCoordinateQuality.Apply(best);
            // Without alternative-engine words there is nothing to corroborate against, so the
            // block runs against an empty list and the primary read is returned without the engine
            // note.
            if (page.AlternativeWords.Count == 0)
            {
                OcrCoordinateQuality.BlockUncorroboratedPrecision(best, Array.Empty<DerroteroDataset>());
                results.AddRange(best);
                continue;
            }
            // The alternative page carries only the alternative words. Its text is rebuilt by
            // joining those words with single spaces.
            var alternativePage = new OcrPage { PageNumber = page.PageNumber, Width = page.Width, Height = page.Height, Words = page.AlternativeWords, Text = string.Join(" ", page.AlternativeWords.Select(w => w.Text)), Engine = page.AlternativeEngine, Language = page.Language, Scale = page.Scale };
            var alternative = ReadOcrPass(path, new[] { alternativePage });
            var alternativeQuality = OcrCoordinateQuality.Apply(alternative);
            // Una anomalía de precisión de control **sin** corroboración entre motores se bloquea.
            OcrCoordinateQuality.BlockUncorroboratedPrecision(best, alternative);
            OcrCoordinateQuality.BlockUncorroboratedPrecision(alternative, best);
            // Los motores se leen por separado. Nunca se mezclan columnas, filas ni coordenadas entre ellos.
            var alternativeWins = Score(alternative, alternativeQuality).CompareTo(Score(best, quality)) > 0;
            var selected = alternativeWins ? alternative : best;
            var engine = alternativeWins ? page.AlternativeEngine : page.Engine;
            foreach (var table in selected)
            {
                // Every selected table is flagged and names the engine it came from.
                table.RequiresReview = true;
                table.Warnings.Add($"Lectura elegida: {engine}. Los motores se evaluaron por separado; no se mezclaron filas ni coordenadas.");
                // The comparison partner is the first valid table from the losing read whose
                // ordered point numbers match. Equal sequences give equal lengths, so Zip pairs
                // every point.
                var comparison = (alternativeWins ? best : alternative).FirstOrDefault(t => t.IsValid && t.Points.Select(p => p.Number).SequenceEqual(table.Points.Select(p => p.Number)));
                // Disagreement means any paired point more than 5 mm apart, or one read having an
                // outgoing arc where the other has none.
                if (table.IsValid && comparison != null && table.Points.Zip(comparison.Points).Any(pair => SurveyMath.DistanceMeters(pair.First, pair.Second) > CoordinateToleranceMeters || (pair.First.OutgoingArc == null) != (pair.Second.OutgoingArc == null)))
                    table.Warnings.Add("Los motores discrepan sobre las coordenadas o curvas. Contrasta cada fila con la fuente antes de confirmar.");
            }
            results.AddRange(selected);
        }
        if (pages.Count > 1 && results.Any(t => t.IsValid)) results.RemoveAll(t => t.NeedsColumnMapping && t.Points.Count == 0);
        return results;
    }

    /// <summary>
    /// Spatial read of OCR words. A curve table wins outright. Otherwise each grouped line is
    /// tested as a header of one of three layouts, and the generic grid path runs as a last resort
    /// for the page.
    /// </summary>
    private static List<DerroteroDataset> ReadOcrPass(string path, IReadOnlyList<OcrPage> pages)
    {
        // Derrotero con curva: se intenta leer antes que la tabla de coordenadas.
        var curve = CurveTableReader.ReadOcr(path, pages);
        if (curve.Count > 0) return curve;
        var results = new List<DerroteroDataset>();
        foreach (var page in pages)
        {
            var pageResultStart = results.Count;
            // Words become lines by vertical center. Line indices are then used both for header
            // detection and for walking down the rows below a header.
            var lines = GroupLines(page.Words);
            for (var index = 0; index < lines.Count; index++)
            {
                var header = lines[index];
                // Coordinate header words on this line, ordered left to right. Their count selects
                // the layout: none means a bearing table, two means a point list, and four means a
                // segment table.
                var tableWords = header.Words
                    .Where(w => Normalize(w.Text) is "ESTE" or "EAST" or "NORTE" or "NORTH" or "ESTEINICIAL" or "NORTEINICIAL" or "ESTEFINAL" or "NORTEFINAL" or "EASTING" or "NORTHING" or "X" or "Y")
                    .OrderBy(w => w.Left).ToList();

                // A line without coordinate words may head a bearing/distance table. If that read
                // fails, the line falls through and is rejected by the four-word test below.
                if (tableWords.Count == 0)
                {
                    var bearingTable = ReadBearingOcrTable(path, page, lines, index, results.Count + 1);
                    if (bearingTable != null)
                    {
                        results.Add(bearingTable);
                        continue;
                    }
                }

                // Exactly two coordinate words: try the simple point, east, north list. The line
                // is consumed either way.
                if (tableWords.Count == 2)
                {
                    var simpleCoordinates = ReadSimpleOcrTable(path, page, lines, index, tableWords, results.Count + 1);
                    if (simpleCoordinates != null) results.Add(simpleCoordinates);
                    continue;
                }
                // Segment layout only: four coordinate words in left-to-right order, where the
                // first does not start with NORTE, then NORTE…, ESTE… and NORTE…, so start and end
                // coordinates alternate east and north.
                if (tableWords.Count != 4 || Normalize(tableWords[0].Text).StartsWith("NORTE", StringComparison.Ordinal) || !Normalize(tableWords[1].Text).StartsWith("NORTE", StringComparison.Ordinal) || !Normalize(tableWords[2].Text).StartsWith("ESTE", StringComparison.Ordinal) || !Normalize(tableWords[3].Text).StartsWith("NORTE", StringComparison.Ordinal)) continue;

                // Heading height is at least 8. Words within 1.25 heights of the header are
                // treated as part of it, so two-line headings such as PUNTO above INICIAL still
                // join.
                var headingHeight = Math.Max(8, header.Words.Average(w => w.Height));
                var related = lines.Where(l => Math.Abs(l.CenterY - header.CenterY) <= headingHeight * 1.25).SelectMany(l => l.Words).ToList();
                var pointHeaders = related.Where(w => Normalize(w.Text).StartsWith("PUNTO", StringComparison.Ordinal)).OrderBy(w => w.Left).ToList();
                var bearingHeader = related.FirstOrDefault(w => Normalize(w.Text) is "RUMBO" or "RUNBO");
                var distanceHeader = related.FirstOrDefault(w => Normalize(w.Text).StartsWith("DISTANCIA", StringComparison.Ordinal));
                // The segment layout needs two PUNTO headings (start and end point), a RUMBO
                // heading (including the RUNBO spelling) and a DISTANCIA heading.
                if (pointHeaders.Count < 2 || bearingHeader == null || distanceHeader == null) continue;

                var headerCenters = new List<double> { Center(pointHeaders[0]), Center(pointHeaders[1]), Center(bearingHeader), Center(distanceHeader) };
                headerCenters.AddRange(tableWords.Select(Center));
                // The eight header centers must strictly increase in the order point, point,
                // bearing, distance, then the four coordinates; any other order rejects the line.
                if (headerCenters.Zip(headerCenters.Skip(1), (a, b) => b > a).Any(v => !v)) continue;

                // Left bound: half the first point heading's width, or 10 if larger, before that
                // heading.
                var left = pointHeaders[0].Left - Math.Max(10, pointHeaders[0].Width * 0.5);
                var observations = related.FirstOrDefault(w => Normalize(w.Text).StartsWith("OBSERVACIONES", StringComparison.Ordinal));
                // Right bound: midway to an OBSERVACIONES heading if there is one, otherwise the
                // last center plus 0.55 of the last column spacing. Example: centers 800 and 900
                // give 955.
                var right = observations != null ? (headerCenters[^1] + Center(observations)) * 0.5 : headerCenters[^1] + (headerCenters[^1] - headerCenters[^2]) * 0.55;
                // Title search: up to four lines above, using only words right of the left bound;
                // the last line containing DERROTERO wins.
                var title = ""; for (var up = Math.Max(0, index - 4); up < index; up++) { var candidate = string.Join(" ", lines[up].Words.Where(w => Center(w) >= left).OrderBy(w => w.Left).Select(w => w.Text)); if (IsTableTitle(candidate)) title = candidate; }
                var rows = new List<List<string>>();
                var ocr = new StringBuilder(title + Environment.NewLine);
                var lastY = header.CenterY;
                // Row height is at least 10. After the first accepted row, a vertical gap of more
                // than three row heights ends the table (for example, more than 36 when the height
                // is 12).
                var rowHeight = Math.Max(10, header.Words.Average(w => w.Height));
                for (var i = index + 1; i < lines.Count; i++)
                {
                    var current = lines[i];
                    var content = current.Words.Where(w => Center(w) >= left && Center(w) < right).OrderBy(w => w.Left).ToList();
                    var rowText = string.Join(" ", content.Select(w => w.Text));
                    if (IsTableTitle(rowText) || (rows.Count > 0 && current.CenterY - lastY > rowHeight * 3)) break;
                    var cells = Enumerable.Range(0, headerCenters.Count).Select(_ => new List<OcrWord>()).ToList();
                    foreach (var word in content)
                    {
                        var column = 0;
                        while (column < headerCenters.Count - 1 && Center(word) > (headerCenters[column] + headerCenters[column + 1]) * 0.5) column++;
                        cells[column].Add(word);
                    }
                    var rowCells = cells.Select(c => string.Join(" ", c.Select(w => w.Text))).ToList();
                    // Una fila cuenta si trae coordenadas legibles o un identificador de punto.
                    var coordinateCells = rowCells.Skip(4).Count(v => Regex.IsMatch(v, "[0-9]{3,}"));
                    var hasPoint = rowCells.Take(2).Any(v => Regex.IsMatch(v.Trim(), "^[Pp][0-9IlL]+$"));
                    // Rows with neither readable coordinates nor a point id are skipped without
                    // ending the table.
                    if (coordinateCells == 0 && !hasPoint) continue;
                    // lastY advances only on accepted rows, so the gap that ends the table is
                    // measured from the last kept row.
                    rows.Add(rowCells); ocr.AppendLine(rowText); lastY = current.CenterY;
                }
                if (rows.Count > 0)
                {
                    // Fixed column layout matching the validated header order: start point, end
                    // point, bearing, distance, start east/north, end east/north.
                    var dataset = ParseTable(path, rows, new Columns { Point = 0, EndPoint = 1, Bearing = 2, Distance = 3, East = 4, North = 5, EndEast = 6, EndNorth = 7 }, "OCR", $"Derrotero · página {page.PageNumber} · tabla {results.Count + 1}", title, 0);
                    dataset.SourcePageNumber = page.PageNumber;
                    dataset.OcrEvidence = ocr.ToString();
                    dataset.RequiresReview = true;
                    dataset.Warnings.Insert(0, "Lectura OCR: revisa coordenadas y datos de cada fila antes de crear el lindero.");
                    AttachControlReference(dataset, lines);
                    results.Add(dataset);
                }
            }
            // Generic fallback: each line is split into cells by horizontal gaps and sent through
            // the full grid path.
            var lineCells = lines.Select(line => SplitSpatialCells(line.Words)).ToList();
            // ToList materializes before anything is added, so all or none of these tables are
            // kept. They are kept only when the page produced no table above, although ReadRows
            // still runs either way.
            foreach (var table in ReadRows(path, lineCells, "OCR", $"Lectura · página {page.PageNumber}").Where(_ => results.Count == pageResultStart).ToList())
            { table.SourceKind = "OCR"; table.SourcePageNumber = page.PageNumber; table.RequiresReview = true; table.OcrEvidence = string.Join("\n", lineCells.Select(r => string.Join(" | ", r))); table.Warnings.Add("Interpretación OCR: confirma el significado, unidades y orden de columnas. Se conserva la evidencia sin completar números."); results.Add(table); }
        }
        return results;
    }

    /// <summary>
    /// Bearing and distance headings must sit on the header line itself. Their midpoint splits each
    /// row into two cells, and the returned dataset is a relative traverse read by
    /// BearingTraverseService.
    /// </summary>
    private static DerroteroDataset? ReadBearingOcrTable(string path, OcrPage page, List<SpatialLine> lines, int headerIndex, int tableNumber)
    {
        var header = lines[headerIndex];
        var bearingHeader = header.Words.FirstOrDefault(w => Normalize(w.Text) is "RUMBO" or "BEARING" or "AZIMUT" or "AZIMUTH" or "DIRECTION");
        var distanceHeader = header.Words.FirstOrDefault(w => Normalize(w.Text) is "DISTANCIA" or "DISTANCE" or "LENGTH" or "DIST");
        if (bearingHeader == null || distanceHeader == null) return null;
        var boundary = (Center(bearingHeader) + Center(distanceHeader)) / 2;
        var height = Math.Max(8, header.Words.Average(w => w.Height));
        // Any coordinate word within 1.5 heights rejects the header, leaving such tables to the
        // coordinate layouts.
        if (lines.Where(l => Math.Abs(l.CenterY - header.CenterY) < height * 1.5).SelectMany(l => l.Words).Any(w => Normalize(w.Text) is "ESTE" or "EAST" or "NORTE" or "NORTH" or "EASTING" or "NORTHING" or "X" or "Y")) return null;
        // Records which side the bearing column is on, so the two cells are passed to the traverse
        // reader with the right indices.
        var quadrantFirst = Center(bearingHeader) < Center(distanceHeader);
        var left = Math.Min(bearingHeader.Left, distanceHeader.Left) - Math.Max(10, height);
        // The table runs to the page's right edge; only the left bound, set just before the
        // leftmost heading, is limited.
        var right = page.Width;
        var rows = new List<List<string>>();
        var previousY = header.CenterY;
        foreach (var line in lines.Skip(headerIndex + 1))
        {
            // After the first row, a gap of more than three heading heights ends the table.
            if (rows.Count > 0 && line.CenterY - previousY > height * 3) break;
            var text = string.Join(" ", line.Words.OrderBy(w => w.Left).Select(w => w.Text));
            if (IsTableTitle(text)) break;
            // Footer lines (totals, area, notes, sources) end the table.
            if (Regex.IsMatch(Normalize(text), "^(TOTAL|AREA|NOTE|NOTA|SOURCE|FUENTE)")) break;
            var row = line.Words.Where(w => Center(w) >= left && Center(w) <= right).OrderBy(w => w.Left).ToList();
            // Las filas sin dígitos se omiten sin cerrar la tabla.
            if (!row.Any(w => Regex.IsMatch(w.Text, "\\d"))) continue;
            // Words left of the midpoint form cell 0 and the rest form cell 1, whichever heading
            // is on the left.
            var bearing = string.Join(" ", row.Where(w => Center(w) < boundary).Select(w => w.Text));
            var distance = string.Join(" ", row.Where(w => Center(w) >= boundary).Select(w => w.Text));
            rows.Add(new() { bearing, distance });
            previousY = line.CenterY;
        }
        if (rows.Count == 0) return null;
        var dataset = BearingTraverseService.Read(path, rows, quadrantFirst ? 0 : 1, quadrantFirst ? 1 : 0, $"Rumbos · página {page.PageNumber} · tabla {tableNumber}", true);
        // A traverse with no parsed rows counts as no table, so the caller can try the other
        // layouts.
        if (dataset.Rows.Count == 0) return null;
        dataset.SourcePageNumber = page.PageNumber;
        dataset.SourceKind = "OCR";
        dataset.OcrEvidence = string.Join("\n", rows.Select(r => string.Join(" | ", r)));
        dataset.Warnings.Insert(0, "Lectura de rumbos/distancias por columnas espaciales. Revisa cada rumbo en la imagen antes de crear desde 0,0.");
        return dataset;
    }

    /// <summary>
    /// Reads a vertex list with one point heading and two coordinate headings. Optionally it also
    /// cross-checks a bearing/distance block that sits to the left of the V heading.
    /// </summary>
    private static DerroteroDataset? ReadSimpleOcrTable(string path, OcrPage page, List<SpatialLine> lines, int headerIndex, List<OcrWord> coordinates, int tableNumber)
    {
        var header = lines[headerIndex];
        var height = Math.Max(8, header.Words.Average(w => w.Height));
        var related = lines.Where(l => Math.Abs(l.CenterY - header.CenterY) <= height * 1.25).SelectMany(l => l.Words).ToList();
        var pointHeaders = related.Where(w => Normalize(w.Text) is "PUNTO" or "POINT" or "PTO" or "VERTICE" or "STATION" or "ID" or "VERTEX" or "V").ToList();
        // vertexBlock: the only point heading is "V" and lies left of the first coordinate
        // heading.
        var vertexBlock = pointHeaders.Count == 1 && Normalize(pointHeaders[0].Text) == "V" && Center(pointHeaders[0]) < Center(coordinates[0]);
        // Exactly one point heading is required. Segment or bearing headings reject the table,
        // except that in a vertexBlock those lying left of the V heading are allowed, since they
        // belong to the separate block checked below.
        if (pointHeaders.Count != 1 || related.Any(w => (!vertexBlock || Center(w) >= Center(pointHeaders[0])) && (Normalize(w.Text).StartsWith("FINAL", StringComparison.Ordinal) || Normalize(w.Text).StartsWith("DISTANCIA", StringComparison.Ordinal) || Normalize(w.Text) is "RUMBO" or "RUNBO" or "BEARING" or "DISTANCE" or "AZIMUTH" or "LENGTH"))) return null;
        var xFirst = Normalize(coordinates[0].Text) is "ESTE" or "EASTING" or "X" or "EAST";
        var yFirst = Normalize(coordinates[1].Text) is "ESTE" or "EASTING" or "X" or "EAST";
        // Exactly one of the two coordinate headings must name east, and the point heading must
        // lie left of both; this settles which column is east.
        if (xFirst == yFirst || Center(pointHeaders[0]) >= Center(coordinates[0])) return null;

        var centers = new[] { Center(pointHeaders[0]), Center(coordinates[0]), Center(coordinates[1]) };
        var left = pointHeaders[0].Left - Math.Max(10, pointHeaders[0].Width * 0.5);
        // Right bound: 0.55 of the coordinate column spacing past the last center.
        var right = centers[2] + (centers[2] - centers[1]) * 0.55;
        var title = "";
        for (var up = Math.Max(0, headerIndex - 4); up < headerIndex; up++)
        {
            var candidate = string.Join(" ", lines[up].Words.Where(w => Center(w) >= left).OrderBy(w => w.Left).Select(w => w.Text));
            if (IsTableTitle(candidate)) title = candidate;
        }

        var rows = new List<List<string>>();
        var lastY = header.CenterY;
        var rowPitch = 0d;
        var ocr = new StringBuilder(title + Environment.NewLine);
        for (var i = headerIndex + 1; i < lines.Count; i++)
        {
            var line = lines[i];
            // After the first row, the table ends at a gap larger than three heading heights or
            // 1.5 times the smallest row pitch seen. Example: height 10 and pitch 14 give a limit
            // of 30.
            if (rows.Count > 0 && line.CenterY - lastY > Math.Max(height * 3, rowPitch * 1.5)) break;
            var words = line.Words.Where(w => Center(w) >= left && Center(w) < right).OrderBy(w => w.Left).ToList();
            var rowText = string.Join(" ", words.Select(w => w.Text));
            if (IsTableTitle(rowText)) break;
            var cells = new List<List<string>> { new(), new(), new() };
            foreach (var word in words)
            {
                // Three-way split at the midpoints between the point, first-coordinate and
                // second-coordinate centers.
                var column = Center(word) > (centers[1] + centers[2]) * .5 ? 2 : Center(word) > (centers[0] + centers[1]) * .5 ? 1 : 0;
                cells[column].Add(word.Text);
            }
            var candidate = cells.Select(c => string.Join(" ", c)).ToList();
            // A row is kept if a coordinate cell contains a digit or the point cell looks like
            // "P7" or "7".
            if (!candidate.Skip(1).Any(v => Regex.IsMatch(v, "[0-9]")) && !Regex.IsMatch(candidate[0], "^[Pp]?[0-9]+$")) continue;
            rows.Add(candidate);
            ocr.AppendLine(rowText);
            // Pitch is the smallest spacing between accepted rows; the first value is measured
            // from the header.
            rowPitch = rowPitch == 0 ? line.CenterY - lastY : Math.Min(rowPitch, line.CenterY - lastY);
            lastY = line.CenterY;
        }
        if (rows.Count == 0) return null;
        var dataset = ParseTable(path, rows, new Columns { Point = 0, East = xFirst ? 1 : 2, North = xFirst ? 2 : 1 }, "OCR", $"Derrotero · página {page.PageNumber} · tabla {tableNumber}", title, 0);
        dataset.SourcePageNumber = page.PageNumber;
        dataset.OcrEvidence = ocr.ToString();
        dataset.Warnings.Insert(0, "Lectura OCR: revisa coordenadas y el cierre implícito de la lista de vértices antes de crear el lindero.");

        // Cross-check of the left block: segment ids lie left of idsEnd (0.3 heading heights
        // before the nearer of the bearing and distance headings). Bearing and distance values lie
        // between idsEnd and the table's left bound, split at the midpoint of their headings.
        if (vertexBlock)
        {
            var bearingHeader = related.FirstOrDefault(w => Normalize(w.Text) is "RUMBO" or "BEARING" or "AZIMUTH" or "AZIMUT");
            var distanceHeader = related.FirstOrDefault(w => Normalize(w.Text) is "DIST" or "DISTANCIA" or "DISTANCE" or "LENGTH");
            if (bearingHeader != null && distanceHeader != null)
            {
                var split = (Center(bearingHeader) + Center(distanceHeader)) / 2;
                var idsEnd = Math.Min(bearingHeader.Left, distanceHeader.Left) - height * .3;
                var pairs = new List<(int From, int To, string Bearing, string Distance)>();
                // Only lines down to one heading height below the last vertex row are searched, so
                // the block cannot run past the vertex list.
                foreach (var line in lines.Skip(headerIndex + 1).Where(l => l.CenterY <= lastY + height))
                {
                    var ordered = line.Words.OrderBy(w => w.Left).ToList();
                    if (!SurveyTextSyntax.TrySegment(string.Join(" ", ordered.Where(w => Center(w) < idsEnd).Select(w => w.Text)), out var from, out var to)) continue;
                    var values = ordered.Where(w => Center(w) >= idsEnd && Center(w) < left).ToList();
                    var quadrant = string.Join(" ", values.Where(w => Center(w) < split).Select(w => w.Text));
                    var length = string.Join(" ", values.Where(w => Center(w) >= split).Select(w => w.Text));
                    var bearingFirst = Center(bearingHeader) < Center(distanceHeader);
                    // Tuples are stored as (from, to, bearing, distance) whichever side the
                    // bearing heading is on.
                    pairs.Add((from, to, bearingFirst ? quadrant : length, bearingFirst ? length : quadrant));
                }
                TraverseEvidenceValidator.Compare(dataset, pairs);
                // Segments are matched only by their from/to ids. With none recognized, no pairing
                // by row position is attempted.
                if (pairs.Count == 0) dataset.Warnings.Add("Se reconocieron rumbos/distancias, pero no sus extremos de tramo: la comparación queda pendiente. No se presupone correspondencia por fila.");
            }
        }
        AttachControlReference(dataset, lines);
        return dataset;
    }

    /// <summary>
    /// Turns rows into source rows and points using fixed column indices, collecting per-row errors
    /// and warnings, then runs Validate. rowOffset shifts the reported row numbers to positions in
    /// the source.
    /// </summary>
    private static DerroteroDataset ParseTable(string path, IReadOnlyList<List<string>> rows, Columns columns, string sourceKind, string defaultLabel, string title, int rowOffset)
    {
        // An NC number is "NC" in the title, an optional ':', '#' or '-', then six or more digits.
        // Example: "DERROTERO NC: 1234567" gives Id "1234567" and label "NC 1234567". Without one,
        // the Id is the file name plus the label.
        var nc = Regex.Match(title, "\\bNC\\s*[:#\\-]?\\s*(\\d{6,})", RegexOptions.IgnoreCase).Groups[1].Value;
        var dataset = new DerroteroDataset { Id = string.IsNullOrEmpty(nc) ? Path.GetFileName(path) + ":" + defaultLabel : nc, Label = string.IsNullOrEmpty(nc) ? defaultLabel : "NC " + nc, SourceKind = sourceKind, RequiresReview = sourceKind == "OCR" };
        dataset.SourceCells = rows.Select(r => r.ToList()).ToList();
        if (columns.Ambiguous) dataset.Errors.Add("Hay encabezados de coordenadas repetidos o ambiguos; confirma las columnas antes de importar.");
        // Digits split by a separator followed by spaces are rejoined first ("1, 234" becomes
        // "1,234"). Then the number after AREA or ÁREA, optionally followed by IDEC, is taken as
        // the reported area.
        var areaMatch = Regex.Match(Regex.Replace(title, @"(?<=\d)\s*([.,])\s+(?=\d)", "$1"), "[AÁ]REA(?:\\s+IDEC)?\\s*[:=]?\\s*([0-9][0-9.,]*)", RegexOptions.IgnoreCase);
        if (areaMatch.Success && TryNumber(areaMatch.Groups[1].Value, out var reportedArea)) dataset.ReportedAreaSquareMeters = reportedArea;
        var implicitPoint = false;
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            var raw = string.Join(" | ", row);
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // Footer keywords (after normalization) end the table; later rows are ignored.
            if (Regex.IsMatch(Normalize(string.Join(" ", row)), "^(TOTAL|PERIMETRO|AREA|NOTA|OBSERVACION|FUENTE|WGS|CARTOGRAFIA|GEOMETRIA|SECONSERVAN|LINDEROCOMUN)")) break;
            var source = new DerroteroSourceRow { SourceRowNumber = rowOffset + r + 1, RawText = raw };
            dataset.Rows.Add(source);
            // An unreadable id falls back to the 1-based row position and marks the numbering as
            // provisional. It becomes a row error only for non-OCR sources that actually have a
            // point column.
            if (!TryPoint(Cell(row, columns.Point), out var pointNumber)) { pointNumber = r + 1; implicitPoint = true; if (sourceKind != "OCR" && columns.Point >= 0) source.Errors.Add("Identificador de punto inválido."); }
            source.StartPointNumber = pointNumber;
            if (columns.EndPoint >= 0 && TryPoint(Cell(row, columns.EndPoint), out var endPointNumber)) source.EndPointNumber = endPointNumber;
            if (TryNumber(Cell(row, columns.East), out var easting)) source.StartEastingMeters = easting; else source.Errors.Add("Este inicial inválido o ilegible.");
            if (TryNumber(Cell(row, columns.North), out var northing)) source.StartNorthingMeters = northing; else source.Errors.Add("Norte inicial inválido o ilegible.");
            if (columns.IsSegment)
            {
                if (TryNumber(Cell(row, columns.EndEast), out var endEast)) source.EndEastingMeters = endEast; else source.Errors.Add("Este final inválido o ilegible.");
                if (TryNumber(Cell(row, columns.EndNorth), out var endNorthing)) source.EndNorthingMeters = endNorthing; else source.Errors.Add("Norte final inválido o ilegible.");
            }
            if (columns.Distance >= 0)
            {
                // A distance must parse and be positive. Otherwise a warning is added, not an
                // error, since only the cross-check is lost.
                if (TryNumber(Cell(row, columns.Distance), out var distance) && distance > 0) source.ReportedDistanceMeters = distance;
                else dataset.Warnings.Add($"Fila {source.SourceRowNumber}: distancia ilegible; no se pudo contrastar con las coordenadas.");
            }
            source.Bearing = Cell(row, columns.Bearing);
            // The bearing text is always stored, but it is checked only when a bearing column
            // exists.
            if (columns.Bearing >= 0 && !TryBearing(source.Bearing, out _)) dataset.Warnings.Add($"Fila {source.SourceRowNumber}: rumbo incompleto o ilegible; confirma el texto original.");
            foreach (var error in source.Errors) dataset.Errors.Add($"Fila {source.SourceRowNumber}: {error}");
            // A point is added only when both start coordinates parse. Rows with bad coordinates
            // stay as source rows carrying errors.
            if (source.StartEastingMeters is double n && source.StartNorthingMeters is double e)
                dataset.Points.Add(new SurveyPoint { Number = pointNumber, EastingMeters = n, NorthingMeters = e });
        }
        if (implicitPoint)
        {
            dataset.RequiresReview = true;
            dataset.Warnings.Add("Uno o varios identificadores no se leyeron. Los números de vértice son provisionales según el orden de filas; confirma P1 y la secuencia.");
        }
        Validate(dataset, columns);
        dataset.DetectedVertexCount = dataset.Points.Select(p => p.Number).Distinct().Count();
        // With more than three rows, a first row id equal to the last row id records an explicit
        // closing point, independently of the coordinate check in Validate.
        if (dataset.Rows.Count > 3 && dataset.Rows[0].StartPointNumber == dataset.Rows[^1].StartPointNumber) dataset.ExplicitClosingPoint = dataset.Rows[0].StartPointNumber;
        if (dataset.Warnings.Count > 0) dataset.RequiresReview = true;
        return dataset;
    }

    /// <summary>
    /// Geometric checks on the parsed points: minimum count, repeated closing vertex, duplicate
    /// ids, zero-length legs, perimeter, segment continuity, reported distances and bearings, area,
    /// self-crossing, and SurveyMath's own rules. Errors and warnings are de-duplicated at the end.
    /// </summary>
    private static void Validate(DerroteroDataset dataset, Columns columns)
    {
        // The count is checked before a repeated closing vertex is removed. Example: a triangle
        // listed with its first point repeated has four points here and three after removal.
        if (dataset.Points.Count < 3) dataset.Errors.Add("Se requieren al menos tres vértices válidos.");
        // A last point within 5 mm of the first is treated as a repeat of it when there are more
        // than three points. Segment tables are exempt, since their closure lives in the end
        // columns.
        if (!columns.IsSegment && dataset.Points.Count > 3 && Near(dataset.Points[0], dataset.Points[^1]))
        {
            dataset.ExplicitClosingPoint = dataset.Points[0].Number;
            dataset.Points.RemoveAt(dataset.Points.Count - 1);
            dataset.Warnings.Add("La última fila repite el primer vértice; se conserva como evidencia de cierre.");
        }
        if (dataset.Points.GroupBy(p => p.Number).Any(g => g.Count() > 1)) dataset.Errors.Add("Identificadores de vértice duplicados; confirma la numeración.");
        // The perimeter sums every leg, including the closing leg back to the first point.
        for (var i = 0; i < dataset.Points.Count; i++)
        {
            var a = dataset.Points[i]; var b = dataset.Points[(i + 1) % dataset.Points.Count];
            var distance = Distance(a.EastingMeters, a.NorthingMeters, b.EastingMeters, b.NorthingMeters);
            if (distance <= 1e-8) dataset.Errors.Add($"P{a.Number} y P{b.Number}: tramo de longitud cero.");
            dataset.CalculatedPerimeterMeters += distance;
        }
        if (columns.IsSegment)
        {
            // Segment continuity: each row's end must match the next row's start within 5 mm, and
            // the last row is compared with the first (the closure). End and start ids must also
            // agree.
            for (var i = 0; i < dataset.Rows.Count; i++)
            {
                var row = dataset.Rows[i]; var next = dataset.Rows[(i + 1) % dataset.Rows.Count];
                if (row.EndEastingMeters is double endEast && row.EndNorthingMeters is double endNorth && next.StartEastingMeters is double nextEast && next.StartNorthingMeters is double nextNorth)
                {
                    if (Distance(endEast, endNorth, nextEast, nextNorth) > CoordinateToleranceMeters) dataset.Errors.Add($"Fila {row.SourceRowNumber}: el extremo final no coincide con el inicio de la siguiente fila (cierre incluido).");
                    if (row.EndPointNumber is int finalPoint && next.StartPointNumber is int nextPoint && finalPoint != nextPoint) dataset.Errors.Add($"Fila {row.SourceRowNumber}: identificador final P{finalPoint} no coincide con P{nextPoint} siguiente.");
                }
                if (row.StartEastingMeters is double startEast && row.StartNorthingMeters is double startNorth && row.EndEastingMeters is double rowEast && row.EndNorthingMeters is double rowNorth)
                {
                    var raw = Distance(startEast, startNorth, rowEast, rowNorth);
                    // Each row's reported distance must match its coordinate delta within 5 mm;
                    // otherwise an error is added.
                    if (row.ReportedDistanceMeters is double expected && Math.Abs(raw - expected) > CoordinateToleranceMeters) dataset.Errors.Add($"Fila {row.SourceRowNumber}: distancia {expected.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} m no coincide con delta X/Y {raw.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} m (tolerancia 0.005 m).");
                    if (TryBearing(row.Bearing, out var azimuth))
                    {
                        // The azimuth is in degrees, clockwise from north: the expected east delta
                        // is L·sin and the north delta is L·cos. Example: 90° and 10 m give (10,
                        // 0). L is the reported distance, or the coordinate length when none was
                        // read.
                        var radians = azimuth * Math.PI / 180;
                        var length = row.ReportedDistanceMeters ?? raw;
                        if (Distance(rowEast - startEast, rowNorth - startNorth, length * Math.Sin(radians), length * Math.Cos(radians)) > CoordinateToleranceMeters) dataset.Warnings.Add($"Fila {row.SourceRowNumber}: el rumbo leído no reproduce delta X/Y; revisa rumbo y distancia.");
                    }
                }
            }
        }
        if (dataset.Points.Count >= 3)
        {
            // Shoelace area with coordinates taken relative to the first point, which keeps the
            // cross products small for large projected coordinates.
            double originEast = dataset.Points[0].EastingMeters, originNorth = dataset.Points[0].NorthingMeters, sum = 0;
            for (var i = 0; i < dataset.Points.Count; i++)
            {
                var a = dataset.Points[i]; var b = dataset.Points[(i + 1) % dataset.Points.Count];
                sum += (a.EastingMeters - originEast) * (b.NorthingMeters - originNorth) - (b.EastingMeters - originEast) * (a.NorthingMeters - originNorth);
            }
            dataset.CalculatedAreaSquareMeters = Math.Abs(sum) * .5;
            if (dataset.CalculatedAreaSquareMeters <= 1e-8) dataset.Errors.Add("El polígono no tiene área válida.");
            // Area tolerance is the larger of 0.02 m² and 0.1% of the perimeter. Example: a 400 m
            // perimeter allows 0.4 m².
            if (dataset.ReportedAreaSquareMeters is double reported && Math.Abs(dataset.CalculatedAreaSquareMeters - reported) > Math.Max(.02, dataset.CalculatedPerimeterMeters * .001)) dataset.Warnings.Add("El área calculada difiere del área indicada; comprueba coordenadas, unidades y redondeo.");
            if (HasCrossing(dataset.Points)) dataset.Errors.Add("El polígono se cruza consigo mismo; revisa el orden de vértices.");
        }
        if (dataset.Points.Count >= 3)
        {
            // The points are ordered by SurveyMath and validated; an InvalidOperationException
            // message becomes a dataset error.
            try { SurveyMath.Validate(SurveyMath.OrderPoints(dataset.Points)); }
            catch (InvalidOperationException exception) { dataset.Errors.Add(exception.Message); }
        }
        dataset.Errors = dataset.Errors.Distinct().ToList(); dataset.Warnings = dataset.Warnings.Distinct().ToList();
    }

    /// <summary>
    /// Parses numbers written with '.' or ',' as decimal or grouping marks, after removing spaces
    /// and non-breaking spaces. Only digits, an optional sign and those marks are accepted.
    /// </summary>
    public static bool TryNumber(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var text = Regex.Replace(raw.Trim(), @"[\s\u00A0]", "");
        if (!Regex.IsMatch(text, @"^[+-]?[0-9]+(?:[.,][0-9]+)*$")) return false;
        var hasComma = text.Contains(','); var hasDot = text.Contains('.');
        // With both marks present, the one that appears last is the decimal mark. Example:
        // "1.234,56" and "1,234.56" both give 1234.56, while "1,2.3,4" splits into three parts and
        // is rejected.
        if (hasComma && hasDot)
        {
            var decimalMark = text.LastIndexOf(',') > text.LastIndexOf('.') ? ',' : '.';
            var groupMark = decimalMark == ',' ? '.' : ',';
            var parts = text.Split(decimalMark);
            if (parts.Length != 2 || !ValidGroupedInteger(parts[0], groupMark)) return false;
            text = parts[0].Replace(groupMark.ToString(), "") + "." + parts[1];
        }
        else if (hasComma || hasDot)
        {
            var mark = hasComma ? ',' : '.';
            // With a single kind of mark, two or more occurrences mean grouping ("1.234.567" gives
            // 1234567). One occurrence means a decimal, so "1,234" gives 1.234.
            if (text.Count(c => c == mark) > 1) { if (!ValidGroupedInteger(text, mark)) return false; text = text.Replace(mark.ToString(), ""); }
            else text = text.Replace(',', '.');
        }
        // The finite check rejects digit strings too long to fit in a double.
        return double.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Valid grouping has a first group of one to three digits and every later group of exactly
    /// three. Example: "12.345" passes and "1234.567" fails.
    /// </summary>
    private static bool ValidGroupedInteger(string text, char mark)
    {
        var parts = text.TrimStart('+', '-').Split(mark);
        if (parts.Length == 1) return true;
        var first = parts[0].Length;
        return first >= 1 && first <= 3 && parts.Skip(1).All(g => g.Length == 3);
    }

    /// <summary>
    /// Accepts an optional P, PTO or PUNTO prefix (any case), optional spaces, then a positive
    /// integer. Example: "PTO 7" gives 7, while "0" fails.
    /// </summary>
    private static bool TryPoint(string raw, out int number)
    {
        var match = Regex.Match(raw.Trim(), "^(?:P|PTO|PUNTO)?\\s*(\\d+)$", RegexOptions.IgnoreCase);
        number = 0; return match.Success && int.TryParse(match.Groups[1].Value, out number) && number > 0;
    }

    private static bool TryBearing(string raw, out double azimuth) => BearingTraverseService.TryAzimuth(raw, out azimuth);

    private static void AttachControlReference(DerroteroDataset dataset, List<SpatialLine> lines) =>
        AttachControlReference(dataset, lines.Select(line => string.Join(" ", line.Words.OrderBy(w => w.Left).Select(w => w.Text))));

    /// <summary>
    /// Looks for "P&lt;n&gt; común: E &lt;east&gt; / N &lt;north&gt;" annotations. One is accepted
    /// only when its point exists in the dataset and lies within 5 mm of the annotated values. A
    /// later match overwrites an earlier one, and each match adds a warning.
    /// </summary>
    private static void AttachControlReference(DerroteroDataset dataset, IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Anotación «P<n> común: E … / N …». Se exige la marca «común» para no
            // confundirla con anotaciones sueltas; se valida contra el vértice del polígono.
            var match = Regex.Match(line, @"\bP(?<p>\d+|[lI])\s+com[uúü]n\s*[:=]?\s*E\s+(?<e>[0-9][0-9.,]*)\s*[/|]\s*N\s+(?<n>[0-9][0-9.,]*)", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            if (!TryNumber(match.Groups["e"].Value, out var east) || !TryNumber(match.Groups["n"].Value, out var north)) continue;
            var id = match.Groups["p"].Value;
            var pointNumber = id.Equals("l", StringComparison.OrdinalIgnoreCase) || id.Equals("i", StringComparison.OrdinalIgnoreCase) ? 1 : int.Parse(id);
            var point = dataset.Points.FirstOrDefault(p => p.Number == pointNumber);
            if (point == null || Distance(east, north, point.EastingMeters, point.NorthingMeters) > CoordinateToleranceMeters) continue;
            dataset.ControlReferencePointNumber = pointNumber;
            dataset.ControlReferenceEastingMeters = east;
            dataset.ControlReferenceNorthingMeters = north;
            dataset.ControlReferenceEvidence = line;
            dataset.Warnings.Add($"Control P{pointNumber}: anotación externa con más precisión detectada. No reemplaza las coordenadas redondeadas del polígono; revisa su uso para georreferenciar.");
        }
    }

    /// <summary>
    /// Tests every pair of non-adjacent edges for a proper crossing, with strictly opposite signs
    /// on both sides. Touching or collinear edges do not count.
    /// </summary>
    private static bool HasCrossing(List<SurveyPoint> points)
    {
        for (var i = 0; i < points.Count; i++)
            for (var j = i + 2; j < points.Count; j++)
            {
                // The first and last edges share the first vertex through the wrap, so they are
                // adjacent and skipped.
                if (i == 0 && j == points.Count - 1) continue;
                var a = points[i]; var b = points[(i + 1) % points.Count]; var c = points[j]; var d = points[(j + 1) % points.Count];
                var v1 = Cross(a, b, c); var v2 = Cross(a, b, d); var v3 = Cross(c, d, a); var v4 = Cross(c, d, b);
                if (v1 * v2 < -1e-12 && v3 * v4 < -1e-12) return true;
            }
        return false;
    }
    /// <summary>
    /// Z component of (b−a)×(c−a): its sign tells which side of line ab point c lies on.
    /// </summary>
    private static double Cross(SurveyPoint a, SurveyPoint b, SurveyPoint c) => (b.EastingMeters - a.EastingMeters) * (c.NorthingMeters - a.NorthingMeters) - (b.NorthingMeters - a.NorthingMeters) * (c.EastingMeters - a.EastingMeters);
    private static bool Near(SurveyPoint a, SurveyPoint b) => Distance(a.EastingMeters, a.NorthingMeters, b.EastingMeters, b.NorthingMeters) <= CoordinateToleranceMeters;
    private static double Distance(double ax, double ay, double bx, double by) => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
    /// <summary>
    /// A negative or out-of-range index yields an empty string; otherwise the cell is trimmed.
    /// </summary>
    private static string Cell(List<string> row, int index) => index >= 0 && index < row.Count ? row[index].Trim() : "";
    private static bool IsTableTitle(string text) => Normalize(text).Contains("DERROTERO", StringComparison.Ordinal);
    /// <summary>
    /// Uppercases, strips acute accents on vowels, then drops everything outside A–Z and 0–9.
    /// Example: "Este inicial" gives "ESTEINICIAL", and letters such as Ñ or Ü are removed.
    /// </summary>
    private static string Normalize(string text) => Regex.Replace(text.ToUpperInvariant().Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U"), "[^A-Z0-9]", "");

    /// <summary>
    /// Also true for a bearing-and-distance header with no coordinates, since IdentifyColumns
    /// accepts that shape.
    /// </summary>
    internal static bool HasCoordinateHeaders(List<string> row) { var columns = IdentifyColumns(row); return columns != null && !columns.Ambiguous; }

    public static DerroteroDataset MapColumns(string path, IReadOnlyList<List<string>> rows, int firstColumn, int secondColumn, bool bearings, int skipRows, int pointColumn = -1, double metersPerUnit = 1)
    {
        // Interpretación explícita del operador. No se infiere el significado de coordenadas
        // y no se completa ninguna celda faltante. Las unidades cartográficas se convierten
        // exclusivamente por el factor indicado; el resultado permanece revisable.
        if (firstColumn < 0 || secondColumn < 0 || firstColumn == secondColumn || skipRows < 0) throw new InvalidOperationException("Selecciona dos columnas distintas y un número válido de filas iniciales.");
        if (!double.IsFinite(metersPerUnit) || metersPerUnit <= 0) throw new InvalidOperationException("La unidad debe tener un factor positivo a metros.");
        // Works on copies of the non-blank rows after skipRows, so the caller's cells are not
        // rewritten.
        var text = rows.Skip(skipRows).Where(r => r.Any(v => !string.IsNullOrWhiteSpace(v))).Select(r => r.ToList()).ToList();
        // Only cells that parse as numbers are scaled; for bearings only the distance column is
        // scaled. Example: a factor of 0.3048 turns "100" into "30.48".
        foreach (var row in text)
        foreach (var col in bearings ? new[] { secondColumn } : new[] { firstColumn, secondColumn })
            if (col < row.Count && TryNumber(row[col], out var n)) row[col] = (n * metersPerUnit).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // Three paths: a bearing traverse; with a point column, a synthetic V | ESTE | NORTE table
        // through ReadRows, where Single requires exactly one dataset; otherwise ParseTable with
        // the chosen columns.
        var dataset = bearings
            ? BearingTraverseService.Read(path, text, firstColumn, secondColumn, "Interpretación manual · rumbos", false)
            : pointColumn >= 0
                ? ReadRows(path, new[] { new List<string> { "V", "ESTE", "NORTE" } }.Concat(text.Select(row => new List<string> { RawCell(row, pointColumn), RawCell(row, firstColumn), RawCell(row, secondColumn) })).ToList(), "INTERPRETADO", "Interpretación manual · coordenadas").Single()
                : ParseTable(path, text, new Columns { East = firstColumn, North = secondColumn, Point = pointColumn }, "INTERPRETADO", "Interpretación manual · coordenadas", "", skipRows);
        dataset.RequiresReview = true;
        // SourceCells is reset to all original rows, including the skipped and blank ones.
        dataset.SourceCells = rows.Select(r => r.ToList()).ToList();
        dataset.Warnings.Insert(0, "Columnas asignadas por el usuario. Confirma interpretación, unidades y secuencia antes de crear.");
        dataset.Warnings.Add("Conversión explícita a metros: factor " + metersPerUnit.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ".");
        return dataset;
    }

    /// <summary>
    /// Splits one OCR line into cells: a new cell starts when the horizontal gap to the previous
    /// word exceeds the larger of 12 and 1.4 times the word height. Example: height 10 gives a
    /// threshold of 14.
    /// </summary>
    private static List<string> SplitSpatialCells(IEnumerable<OcrWord> source)
    {
        var words = source.OrderBy(w => w.Left).ToList();
        var cells = new List<string>();
        OcrWord? previous = null;
        foreach (var word in words)
        {
            if (previous == null || word.Left - (previous.Left + previous.Width) > Math.Max(12, word.Height * 1.4)) cells.Add(word.Text);
            else cells[^1] += " " + word.Text;
            previous = word;
        }
        return cells;
    }

    /// <summary>
    /// Classifies each header cell after stripping a trailing unit such as "(m)". A repeated
    /// coordinate heading marks the columns Ambiguous, and the later index wins. Returns null
    /// unless both axes are present or the row is a bearing-and-distance header.
    /// </summary>
    private static Columns? IdentifyColumns(List<string> row)
    {
        var c = new Columns();
        for (var i = 0; i < row.Count; i++)
        {
            var n = Normalize(Regex.Replace(row[i], "\\s*\\((?:m|mt|mts|metros)\\)\\s*$", "", RegexOptions.IgnoreCase));
            // "EST" also reaches the point branch below, since it is not a coordinate name, so
            // such a column serves as both segment id and point.
            if (n is "EST" or "ESTACION" or "SEGMENT" or "LADO") c.SegmentIds = i;
            // Single letters E, X, N and Y also count as coordinate headings.
            if (n is "ESTE" or "EAST" or "EASTING" or "EO" or "COORDX" or "XCOORDINATE" or "COORDENADAX" or "ESTEINICIAL" or "XINICIAL" or "EASTINGINICIAL" or "STARTEASTING" or "EASTINGSTART" or "E" or "X") SetCoordinateColumn(ref c.East, i, c);
            else if (n is "NORTE" or "NORTH" or "NORTHING" or "YINICIAL" or "NS" or "COORDY" or "YCOORDINATE" or "COORDENADAY" or "NORTEINICIAL" or "NORTHINGINICIAL" or "STARTNORTHING" or "NORTHINGSTART" or "N" or "Y") SetCoordinateColumn(ref c.North, i, c);
            else if (n is "XFINAL" or "ESTEFINAL" or "EASTINGFINAL" or "ENDEASTING" or "EASTINGEND" or "ENDX") SetCoordinateColumn(ref c.EndEast, i, c);
            else if (n is "YFINAL" or "NORTEFINAL" or "NORTHINGFINAL" or "ENDNORTHING" or "NORTHINGEND" or "ENDY") SetCoordinateColumn(ref c.EndNorth, i, c);
            else if (n is "PUNTO" or "POINT" or "PTO" or "EST" or "VERTEX" or "STATION" or "VERTICE" or "STARTPOINT" or "FROM" or "V" or "ID" or "PUNTOINICIAL" or "PUNTOINICIO") c.Point = i;
            else if (n is "PUNTOFINAL" or "PUNTOFIN" or "ENDPOINT" or "TO") c.EndPoint = i;
            else if (n.StartsWith("DISTANCIA", StringComparison.Ordinal) || n is "DISTANCE" or "LENGTH" or "DIST" or "LONGITUD") c.Distance = i;
            // Rumbo sólo por encabezado explícito.
            else if (n is "RUMBO" or "BEARING" or "AZIMUT" or "AZIMUTH" or "DIRECTION") c.Bearing = i;
        }
        if (c.East < 0 || c.North < 0)
        {
            // Sin ambos ejes sólo se acepta una tabla de rumbo y distancia sin coordenadas;
            // si falta uno solo de los ejes, se rechaza.
            if (c.East >= 0 || c.North >= 0 || c.Bearing < 0 || c.Distance < 0) return null;
        }
        return c;
    }
    private static void SetCoordinateColumn(ref int target, int value, Columns columns)
    {
        if (target >= 0) columns.Ambiguous = true;
        target = value;
    }
    private static double Center(OcrWord word) => word.Left + word.Width * .5;
    /// <summary>
    /// Words are taken in order of vertical center, then left edge. A word joins the most recently
    /// created line whose center is within the larger of 3 and 0.45 word heights; otherwise it
    /// starts a new line. Blank words are dropped.
    /// </summary>
    private static List<SpatialLine> GroupLines(IEnumerable<OcrWord> words)
    {
        var lines = new List<SpatialLine>();
        foreach (var word in words.OrderBy(w => w.Top + w.Height * .5).ThenBy(w => w.Left))
        {
            if (string.IsNullOrWhiteSpace(word.Text)) continue;
            var y = word.Top + word.Height * .5;
            var line = lines.LastOrDefault(l => Math.Abs(l.CenterY - y) <= Math.Max(3, word.Height * .45));
            if (line == null) { line = new SpatialLine(); lines.Add(line); }
            line.Words.Add(word);
        }
        return lines.OrderBy(l => l.CenterY).ToList();
    }
    /// <summary>
    /// Ranking tuple: valid tables, points in valid tables, partial points (counted only when
    /// nothing is valid, as the larger of point count and detected vertices), then negated error
    /// total and negated precision anomalies. Example: (1, 5, 0, −2, 0) beats (1, 4, 0, 0, 0).
    /// </summary>
    internal static (int Valid, int ValidPoints, int Partial, int Errors, int Anomalies) Score(List<DerroteroDataset> tables)
    {
        return (tables.Count(t => t.IsValid), tables.Where(t => t.IsValid).Sum(t => t.Points.Count), tables.Any(t => t.IsValid) ? 0 : tables.Sum(t => Math.Max(t.Points.Count, t.DetectedVertexCount)), -tables.Sum(t => t.Errors.Count), -tables.Sum(t => t.OcrPrecisionAnomalies));
    }

    /// <summary>
    /// Same ranking, but the caller's quality value replaces the anomaly sum and partial progress
    /// counts points only.
    /// </summary>
    internal static (int Valid, int ValidPoints, int Partial, int Errors, int Quality) Score(List<DerroteroDataset> tables, int quality)
    {
        return (tables.Count(t => t.IsValid), tables.Where(t => t.IsValid).Sum(t => t.Points.Count), tables.Any(t => t.IsValid) ? 0 : tables.Sum(t => t.Points.Count), -tables.Sum(t => t.Errors.Count), -quality);
    }

    /// <summary>
    /// Unlike Cell, returns the cell untrimmed.
    /// </summary>
    internal static string RawCell(List<string> row, int col) => col < row.Count ? row[col] : "";

    /// <summary>
    /// Column indices of a recognized header; −1 means absent. Ambiguous records a repeated
    /// coordinate heading.
    /// </summary>
    private sealed class Columns
    {
        public bool Ambiguous;
        /// <summary>
        /// A table is a segment table as soon as either end-coordinate column exists.
        /// </summary>
        public bool IsSegment => EndEast >= 0 || EndNorth >= 0;
        public int SegmentIds = -1, Point = -1, EndPoint = -1, East = -1, North = -1, EndEast = -1, EndNorth = -1, Distance = -1, Bearing = -1;
    }
    /// <summary>
    /// CenterY is recomputed on each access as the mean word center, so it shifts as words are
    /// added during grouping.
    /// </summary>
    private sealed class SpatialLine { public double CenterY => Words.Average(w => w.Top + w.Height * .5); public List<OcrWord> Words { get; } = new(); }
}
