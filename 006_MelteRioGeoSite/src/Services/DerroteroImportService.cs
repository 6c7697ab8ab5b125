/*
 * Loads a boundary traverse file by its extension. Delimited text goes through
 * StructuredTextTable. .xlsx workbooks are opened as zip archives, and each worksheet's XML is turned
 * into rows of strings; .xls sheets come from the Excel reader. Every set of rows is handed to
 * DerroteroTableReader.ReadRows to become datasets; a .pdf goes to the local OCR, whose pages
 * DerroteroTableReader.ReadOcr reads. ImportAsync runs the read off the calling thread and turns format or access failures
 * into a result that carries only a message. Otherwise it keeps the points of valid datasets and
 * the warnings of every dataset, and shared strings are loaded once per workbook and reused for
 * all of its sheets.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// A failure result leaves ParsedCoordinates false and every list empty. A completed read sets it
/// true even with zero points, so callers can tell an unreadable file from one without usable rows.
/// </summary>
public sealed class DerroteroImportResult
{
    public string SourcePath { get; init; } = "";
    public List<SurveyPoint> Points { get; init; } = new();
    public List<DerroteroDataset> Datasets { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
    public string Message { get; init; } = "";
    public bool ParsedCoordinates { get; init; }
}

public static class DerroteroImportService
{
    private static readonly string[] SupportedExtensions = { ".csv", ".txt", ".tsv", ".xlsx", ".xls", ".pdf" };

    /// <summary>
    /// Blocks until ImportAsync finishes. Its awaits use ConfigureAwait(false), so completing does
    /// not need the caller's synchronization context.
    /// </summary>
    public static DerroteroImportResult Import(string path)
    {
        return ImportAsync(path).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The token stops a delimited or .xlsx read only before it starts (it is passed to Task.Run); the
    /// Excel reader and the OCR take it too, and end their running process when it is cancelled.
    /// </summary>
    public static async Task<DerroteroImportResult> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return Failure(path, "El archivo no existe o no se puede acceder.");
        // The extension is compared without regard to case, so "PUNTOS.CSV" is accepted.
        if (!SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            return Failure(path, "Formato no soportado. Use CSV, TXT, TSV, PDF, XLSX o XLS.");

        List<DerroteroDataset> datasets;
        try
        {
            datasets = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".csv" or ".txt" or ".tsv" => await Task.Run(() => ReadDelimited(path), cancellationToken).ConfigureAwait(false),
                ".xlsx" => await Task.Run(() => ReadXlsx(path), cancellationToken).ConfigureAwait(false),
                ".xls" => await LegacySpreadsheetService.ReadAsync(path, cancellationToken).ConfigureAwait(false),
                ".pdf" => DerroteroTableReader.ReadOcr(path, await VisualOcrService.RecognizeAsync(path, cancellationToken).ConfigureAwait(false)),
                _ => throw new InvalidOperationException("Formato no soportado. Use CSV, TXT, TSV, PDF, XLSX o XLS.")
            };
        }
        catch (InvalidDataException ex)
        {
            // InvalidDataException covers unclosed CSV quotes, cell references beyond the column
            // limit, a workbook that is not a zip archive, and an .xls the Excel reader fails on. The
            // file is reported as failed instead of partly loaded.
            return Failure(path, ex.Message + " Exporte la hoja como CSV con delimitador y comillas simples, o copie manualmente en la tabla editable.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or TimeoutException)
        {
            // The local OCR reports a run that fails or overruns on a .pdf as InvalidOperationException
            // or TimeoutException; like the Excel reader's failures, the file is reported as failed.
            return Failure(path, "No se pudo abrir el archivo: " + ex.Message);
        }

        // Only valid datasets supply points and appear in Datasets, while warnings come from every
        // dataset, each prefixed with its label, e.g. "lote · sheet1: ...".
        var validDatasets = datasets.Where(d => d.IsValid).ToList();
        var points = validDatasets.SelectMany(d => d.Points).Select(p => p.Clone()).ToList();
        var warnings = datasets.SelectMany(d => d.Warnings.Select(w => d.Label + ": " + w)).ToList();

        // The message has three cases: points found, datasets read but none valid (counting all
        // datasets), or no datasets at all.
        return new DerroteroImportResult
        {
            SourcePath = path,
            Points = points,
            Datasets = validDatasets,
            Warnings = warnings,
            ParsedCoordinates = true,
            Message = points.Count > 0
                ? $"Importados {points.Count} vértices en {validDatasets.Count} bloque(s) de datos."
                : datasets.Count > 0
                    ? $"Archivo leído, pero {datasets.Count} bloque(s) no tienen coordenadas en metros válidas. Use columnas X/Y, Este/Norte, Easting/Northing, UTM E/N o Norte métrico. Latitud/Longitud y ángulos/bitácoras no se importan como puntos."
                    : "Archivo leído, pero no se encontraron filas de datos con suficientes columnas."
        };
    }

    private static DerroteroImportResult Failure(string path, string message) => new() { SourcePath = path, Message = message };

    private static List<DerroteroDataset> ReadDelimited(string path)
    {
        var rows = StructuredTextTable.Read(File.ReadAllText(path));
        return DerroteroTableReader.ReadRows(path, rows, "CSV", Path.GetFileNameWithoutExtension(path));
    }

    private static List<DerroteroDataset> ReadXlsx(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var shared = ReadSharedStrings(archive);
        var datasets = new List<DerroteroDataset>();
        // Entries are ordered by name as text, so "sheet10.xml" comes before "sheet2.xml".
        foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName))
        {
            XDocument doc;
            using (var stream = entry.Open()) doc = XDocument.Load(stream);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var rows = new List<List<string>>();
            var expected = 0;
            foreach (var rowElement in doc.Descendants(ns + "row"))
            {
                // A row without a parsable r attribute is taken as the one after the previous row.
                var declaredIndex = int.TryParse((string?)rowElement.Attribute("r"), out var parsedRow) ? parsedRow : expected + 1;
                // Any gap inserts a single blank row, whatever its size. For example, r=3 after
                // r=1 adds one blank row, and so does r=9, which keeps the break between blocks
                // without padding.
                if (declaredIndex - expected > 1) rows.Add(new List<string>());
                expected = declaredIndex;
                var cells = new SortedDictionary<int, string>();
                var fallbackColumn = 0;
                foreach (var cell in rowElement.Elements(ns + "c"))
                {
                    var reference = (string?)cell.Attribute("r") ?? "";
                    // With no reference, a cell takes the column after the previous cell. "C5"
                    // gives column 2, and an unreferenced cell after it gets 3.
                    var column = reference.Length > 0 ? ExcelColumnIndex(reference) : fallbackColumn;
                    fallbackColumn = column + 1;
                    var type = (string?)cell.Attribute("t") ?? "";
                    var value = cell.Element(ns + "v");
                    var inline = cell.Element(ns + "is");
                    string text = "";
                    // A shared-string index that is missing from the table leaves the cell empty.
                    if (type == "s" && value != null && int.TryParse(value.Value, out var index) && shared.TryGetValue(index, out var shared_value)) text = shared_value;
                    else if (type == "inlineStr" && inline != null) text = string.Concat(inline.Descendants(ns + "t").Select(t => t.Value));
                    else if (value != null) text = value.Value;
                    // A repeated column overwrites the earlier text in that row.
                    cells[column] = text;
                }
                // Rows without cells are kept as blank rows so that block boundaries survive.
                if (cells.Count == 0) rows.Add(new List<string>());
                else
                {
                    // Columns missing between cells become empty strings. Cells at 0 and 3 give
                    // four entries with the middle two blank.
                    var ordered = Enumerable.Repeat("", cells.Keys.Max() + 1).ToList();
                    foreach (var kvp in cells) ordered[kvp.Key] = kvp.Value;
                    rows.Add(ordered);
                }
            }
            // Each sheet's label joins the file name and the sheet entry name, e.g. "lote ·
            // sheet1".
            datasets.AddRange(DerroteroTableReader.ReadRows(path, rows, "XLSX", Path.GetFileNameWithoutExtension(path) + " · " + Path.GetFileNameWithoutExtension(entry.FullName)));
        }
        return datasets;
    }

    private static Dictionary<int, string> ReadSharedStrings(ZipArchive archive)
    {
        var result = new Dictionary<int, string>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null) return result;
        XDocument doc; using (var stream = entry.Open()) doc = XDocument.Load(stream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        int i = 0;
        // Shared strings are numbered by their position among si elements, which is the index that
        // cells of type "s" refer to. Rich-text runs are joined into one string.
        foreach (var si in doc.Descendants(ns + "si"))
            result[i++] = string.Concat(si.Descendants(ns + "t").Select(t => t.Value));
        return result;
    }

    private const int MaxExcelColumns = 16384;

    /// <summary>
    /// Reads only the leading letters of a reference. "C5" gives 3 and then 2, "AA1" gives
    /// 26*1+1=27 and then 26, and a reference with no letters gives 0.
    /// </summary>
    private static int ExcelColumnIndex(string cellReference)
    {
        int n = 0;
        foreach (var ch in cellReference.TakeWhile(char.IsLetter).Select(char.ToUpperInvariant))
        {
            n = n * 26 + (ch - 'A' + 1);
            // Checking inside the loop stops a long letter run before the value can overflow.
            // Anything beyond 16384 columns is rejected as damaged data.
            if (n > MaxExcelColumns)
                throw new InvalidDataException("Referencia de celda fuera del rango de columnas de Excel: " + cellReference + ".");
        }
        return Math.Max(0, n - 1);
    }

    /// <summary>
    /// Picks tab, semicolon or comma. First it looks for a split that yields coordinate headers,
    /// and otherwise it uses the count of delimiters outside quotes.
    /// </summary>
    private static char DetectDelimiter(IReadOnlyList<string> lines)
    {
        var candidates = new[] { '\t', ';', ',' };
        var counts = new int[candidates.Length];
        var validCsvScore = new int[candidates.Length];
        // Only the first 2000 non-blank lines are sampled.
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(2000))
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    if (DerroteroTableReader.HasCoordinateHeaders(ParseDelimitedLine(line, candidates[i]))) validCsvScore[i]++;
                }
                catch (InvalidDataException) { }
            }
            bool quoted = false;
            var local = new int[candidates.Length];
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') i++;
                    else quoted = !quoted;
                }
                else if (!quoted)
                {
                    for (int j = 0; j < candidates.Length; j++) if (c == candidates[j]) local[j]++;
                }
            }
            // A line adds to a candidate's count only if it holds at least two of it, so "X;Y;Z"
            // counts for semicolon but "a,b" adds nothing for comma.
            for (int i = 0; i < candidates.Length; i++) if (local[i] >= 2) counts[i] += local[i];
        }
        // On ties, IndexOf takes the first candidate, so tab beats semicolon and semicolon beats
        // comma. When nothing was counted, the result is comma.
        if (validCsvScore.Max() > 0) return candidates[Array.IndexOf(validCsvScore, validCsvScore.Max())];
        int best = Array.IndexOf(counts, counts.Max());
        return counts[best] == 0 ? ',' : candidates[best];
    }

    /// <summary>
    /// Splits one line on the delimiter outside quotes and trims each field. A doubled quote inside
    /// a quoted field yields one literal quote. "a,,b" gives "a", "" and "b", and an empty line
    /// gives one empty field.
    /// </summary>
    private static List<string> ParseDelimitedLine(string line, char delimiter)
    {
        var result = new List<string>();
        var token = new StringBuilder();
        bool inside = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inside && i + 1 < line.Length && line[i + 1] == '"') { token.Append('"'); i++; }
                else inside = !inside;
            }
            else if (c == delimiter && !inside) { result.Add(token.ToString().Trim()); token.Clear(); }
            else token.Append(c);
        }
        // Throws instead of returning a damaged row, which ImportAsync reports as a failed file.
        if (inside) throw new InvalidDataException("Fila CSV con comillas sin cerrar; no se omiten filas dañadas.");
        result.Add(token.ToString().Trim());
        return result;
    }
}
