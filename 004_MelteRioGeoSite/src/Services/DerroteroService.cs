/*
 * Imports survey coordinate tables from a file path into a DerroteroImportResult. ImportAsync
 * checks that the file exists and has an accepted extension, then runs the read on a worker
 * thread. Files ending in .csv, .txt or .tsv go through StructuredTextTable. Every other accepted
 * extension goes through ReadXlsx, which opens the file as a ZIP package, rebuilds each worksheet
 * as rows of strings and hands each sheet to DerroteroTableReader. Points from valid datasets and
 * warnings from all datasets are merged into one result with a summary message. DetectDelimiter
 * and ParseDelimitedLine pick a separator and split a line while keeping quoted fields together.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Outcome of one import. On failure only SourcePath and Message are set, the lists stay empty and
/// ParsedCoordinates is false.
/// </summary>
public sealed class DerroteroImportResult
{
    public string SourcePath { get; init; } = "";
    public List<SurveyPoint> Points { get; init; } = new();
    public List<DerroteroDataset> Datasets { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
    public string Message { get; init; } = "";
    /// <summary>
    /// True exactly when at least one point came from a valid dataset.
    /// </summary>
    public bool ParsedCoordinates { get; init; }
}

public static class DerroteroImportService
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so "PLANO.CSV" passes.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".csv", ".txt", ".tsv", ".xlsx", ".xls", ".pdf"];

    // Límite de columnas de una hoja de cálculo (columna XFD).
    private const int MaxExcelColumns = 16384;

    /// <summary>
    /// Blocks the caller until the async import finishes, using meters and the default factor.
    /// </summary>
    public static DerroteroImportResult Import(string path)
        => ImportAsync(path).GetAwaiter().GetResult();

    public static Task<DerroteroImportResult> ImportAsync(string path, CancellationToken cancellationToken = default)
        => ImportAsync(path, ImportLengthUnit.Meters, cancellationToken);

    public static async Task<DerroteroImportResult> ImportAsync(
        string path,
        ImportLengthUnit unit,
        CancellationToken cancellationToken = default,
        double customFactor = 1.0)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Failure(path, "No se encontró el archivo seleccionado.");
        if (!SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            return Failure(path, "Formato no soportado. Use CSV, TXT, TSV, XLSX, XLS o PDF.");

        try
        {
            List<DerroteroDataset> datasets;
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".csv" or ".txt" or ".tsv")
            {
                // The token is passed to Task.Run, so it can stop the work before it starts; the
                // read itself receives no token.
                datasets = await Task.Run(() => ReadDelimited(path, unit, customFactor), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                datasets = await Task.Run(() => ReadXlsx(path, unit, customFactor), cancellationToken).ConfigureAwait(false);
            }

            // Only datasets marked valid contribute points. Warnings come from every dataset and
            // are prefixed with its label, so the user can tell sheets apart.
            var valid = datasets.Where(d => d.IsValid).ToList();
            var points = valid.SelectMany(d => d.Points.Select(p => p.Clone())).ToList();
            var warnings = datasets.SelectMany(d => d.Warnings.Select(w => $"{d.Label}: {w}")).ToList();
            return new DerroteroImportResult
            {
                SourcePath = path,
                Datasets = datasets,
                Points = points,
                Warnings = warnings,
                ParsedCoordinates = points.Count > 0,
                Message = points.Count > 0
                    ? $"{points.Count} coordenadas extraídas de {valid.Count} derrotero(s)."
                    : $"No se encontraron datasets de coordenadas válidos en {Path.GetFileName(path)}."
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a failure message like other
            // exceptions.
            throw;
        }
        catch (Exception ex)
        {
            return Failure(path, $"No fue posible importar la lista de coordenadas: {ex.Message}");
        }
    }

    private static DerroteroImportResult Failure(string path, string message)
        => new() { SourcePath = path, Message = message };

    private static List<DerroteroDataset> ReadDelimited(string path, ImportLengthUnit unit, double customFactor)
    {
        var rows = StructuredTextTable.Read(File.ReadAllText(path));
        return DerroteroTableReader.ReadImportedRows(
            path,
            rows,
            "CSV",
            Path.GetFileNameWithoutExtension(path),
            unit,
            customFactor);
    }

    private static List<DerroteroDataset> ReadXlsx(string path, ImportLengthUnit unit, double customFactor)
    {
        // The archive stays open for the whole loop because each sheet entry is opened from it.
        using var archive = ZipFile.OpenRead(path);
        var shared = ReadSharedStrings(archive);
        var datasets = new List<DerroteroDataset>();
        // Sheet parts are taken in plain string order of their names, so sheet10.xml sorts before
        // sheet2.xml.
        foreach (var sheetEntry in archive.Entries
                     .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                 && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.FullName)
                     .ToList())
        {
            XDocument doc;
            using (var stream = sheetEntry.Open()) doc = XDocument.Load(stream);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var rows = new List<List<string>>();
            var expectedRowNumber = 0;
            foreach (var row in doc.Descendants(ns + "row"))
            {
                // A row without an r attribute is numbered one after the previous row. A jump,
                // e.g. row 5 after row 2, inserts a single empty row however many rows were
                // skipped, so the table reader still sees a break between blocks.
                var rowNumber = int.TryParse((string?)row.Attribute("r"), out var rn) ? rn : expectedRowNumber + 1;
                if (rowNumber - expectedRowNumber > 1)
                    rows.Add(new List<string>()); // Preserva frontera visual de hojas con separación.
                expectedRowNumber = rowNumber;
                var values = new SortedDictionary<int, string>();
                var implicitColumn = 0;
                foreach (var c in row.Elements(ns + "c"))
                {
                    var reference = (string?)c.Attribute("r") ?? "";
                    // A cell with an explicit reference takes that column. A cell without one
                    // continues at the previous cell's column plus one.
                    var col = reference.Length > 0 ? ExcelColumnIndex(reference) : implicitColumn;
                    implicitColumn = col + 1;
                    var type = (string?)c.Attribute("t") ?? "";
                    var v = c.Element(ns + "v");
                    var inline = c.Element(ns + "is");
                    string value = "";
                    // Shared-string cells (t="s") resolve their index through the table from
                    // ReadSharedStrings; if the index is missing, the last branch keeps the raw v
                    // text. Inline strings join all their t runs, and any other cell keeps its v
                    // text as stored in the XML.
                    if (type == "s" && v is not null && int.TryParse(v.Value, out var idx) && shared.TryGetValue(idx, out var sv))
                        value = sv;
                    else if (type == "inlineStr" && inline is not null)
                        value = string.Concat(inline.Descendants(ns + "t").Select(t => t.Value));
                    else if (v is not null)
                        value = v.Value;
                    // A later cell in the same column overwrites an earlier one.
                    values[col] = value;
                }
                // A row element with no cells still yields an empty row, so blank lines keep their
                // place.
                if (values.Count == 0)
                {
                    rows.Add(new List<string>());
                    continue;
                }

                // Sparse columns are padded with empty strings up to the highest used index: cells
                // at columns 0 and 3 give a, "", "", d.
                var count = values.Keys.Max() + 1;
                var dense = Enumerable.Repeat("", count).ToList();
                foreach (var pair in values) dense[pair.Key] = pair.Value;
                rows.Add(dense);
            }
            // Each sheet becomes its own dataset group, labelled with the file name and the sheet
            // part name, e.g. "lote · sheet1".
            datasets.AddRange(DerroteroTableReader.ReadImportedRows(
                path,
                rows,
                "XLSX",
                Path.GetFileNameWithoutExtension(path) + " · " + Path.GetFileNameWithoutExtension(sheetEntry.FullName),
                unit,
                customFactor));
        }
        return datasets;
    }

    /// <summary>
    /// Entries are keyed by their position among si elements, starting at 0, which is how sheet
    /// cells refer to them. Rich-text entries join their t runs, and a workbook without a
    /// sharedStrings part gives an empty table.
    /// </summary>
    private static Dictionary<int, string> ReadSharedStrings(ZipArchive archive)
    {
        var result = new Dictionary<int, string>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return result;
        XDocument doc;
        using (var stream = entry.Open()) doc = XDocument.Load(stream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        int idx = 0;
        foreach (var si in doc.Descendants(ns + "si"))
            result[idx++] = string.Concat(si.Descendants(ns + "t").Select(t => t.Value));
        return result;
    }

    /// <summary>
    /// Converts the leading letters of a reference to a zero-based column. For example, "AB12"
    /// gives 1, then 1*26+2=28, returned as 27. "XFD" reaches exactly 16384 and is accepted, while
    /// "XFE" reaches 16385 and throws. Checking inside the loop also stops long letter runs before
    /// the int overflows, and a reference with no letters returns 0.
    /// </summary>
    private static int ExcelColumnIndex(string cellReference)
    {
        int col = 0;
        foreach (var ch in cellReference.TakeWhile(char.IsLetter).Select(char.ToUpperInvariant))
        {
            col = col * 26 + (ch - 'A' + 1);
            if (col > MaxExcelColumns)
                throw new InvalidDataException($"Referencia de celda fuera del rango de columnas: {cellReference}");
        }
        return Math.Max(0, col - 1);
    }


    /// <summary>
    /// Chooses tab, semicolon or comma by scanning up to 2000 non-blank lines. A candidate that
    /// splits any line into recognised coordinate headers wins outright, and ties go to the earlier
    /// candidate in the array.
    /// </summary>
    private static char DetectDelimiter(IReadOnlyList<string> lines)
    {
        char[] candidates = ['\t', ';', ','];
        var counts = new int[candidates.Length];
        var headerHits = new int[candidates.Length];
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(2000))
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    if (DerroteroTableReader.HasCoordinateHeaders(ParseDelimitedLine(line, candidates[i])))
                        headerHits[i]++;
                }
                catch (InvalidDataException)
                {
                    // En CSVs mixtos un delimitador alternativo puede producir comillas
                    // desbalanceadas, incluso cuando el candidato correcto sí es válido.
                }
            }

            // Otherwise each candidate is counted outside quotes, and a line's count is added only
            // when it reaches at least two, so one stray comma in text does not vote. For
            // x;y;"a,b" the semicolon scores 2 and the comma 0.
            bool inQuotes = false;
            var local = new int[candidates.Length];
            for (int i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                // CSV estándar representa comillas internas como "" y TSV exportado
                // por Excel usa frecuentemente \" para conservar un campo entrecomillado.
                if (inQuotes && ch == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    i++;
                    continue;
                }
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { i++; continue; }
                    inQuotes = !inQuotes;
                    continue;
                }
                if (inQuotes) continue;
                for (int c = 0; c < candidates.Length; c++) if (ch == candidates[c]) local[c]++;
            }
            for (int c = 0; c < candidates.Length; c++) if (local[c] >= 2) counts[c] += local[c];
        }

        if (headerHits.Max() > 0)
            return candidates[Array.IndexOf(headerHits, headerHits.Max())];

        // With no header hit and no counted line, comma is the fallback.
        var best = Array.IndexOf(counts, counts.Max());
        return counts[best] != 0 ? candidates[best] : ',';
    }

    /// <summary>
    /// Splits one line on the delimiter and trims each field. Inside quotes both "" and \" produce
    /// a literal quote, and the enclosing quote marks are dropped. A line that ends inside quotes
    /// throws InvalidDataException, which DetectDelimiter catches for each candidate. An empty line
    /// yields one empty field.
    /// </summary>
    private static List<string> ParseDelimitedLine(string line, char delimiter)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted && ch == '\\' && i + 1 < line.Length && line[i + 1] == '"')
            {
                current.Append('"');
                i++;
                continue;
            }
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; continue; }
                quoted = !quoted;
                continue;
            }
            if (ch == delimiter && !quoted)
            {
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        if (quoted)
            throw new InvalidDataException("Fila CSV con comillas sin cerrar; no se omiten filas dañadas.");
        result.Add(current.ToString().Trim());
        return result;
    }
}
