/*
 * Turns pasted text into rows of string cells. Read sends any text that contains a table tag to
 * ReadHtml. Otherwise it normalizes line endings, drops code-fence lines and picks a delimiter
 * from tab, semicolon, comma and pipe by counting unquoted occurrences. A delimiter whose split
 * gives survey header roles, as judged by SurveyColumnNames.Role, overrides that count. Quoted
 * fields may span lines, so records are rebuilt across newlines before Split cuts each one into
 * trimmed cells.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace MelteRio.GeoSite.Services;

public static class StructuredTextTable
{
    public static List<List<string>> Read(string text)
    {
        // Text longer than 20 million characters is rejected before any regex or split runs on it.
        if (text.Length > 20_000_000) throw new InvalidDataException("La tabla supera el tamaño permitido.");
        if (Regex.IsMatch(text, @"<table\b", RegexOptions.IgnoreCase)) return ReadHtml(text);
        // Strips a leading byte-order mark and turns CRLF and lone CR into LF. Lines starting with
        // ``` are dropped, so a table pasted inside a Markdown fence parses like bare text.
        var physical = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(l => !l.TrimStart().StartsWith("```", StringComparison.Ordinal)).ToArray();
        char[] candidates = ['\t', ';', ',', '|'];
        // Each of the first 2000 lines adds its unquoted count only when that count is at least 2,
        // so one stray comma adds nothing. For "a;b;c" plus "1,5;2,5;3", semicolon scores 4 and
        // comma scores 2, so semicolon wins. Ties go to the earlier candidate because the ordering
        // is stable.
        char delimiter = candidates.OrderByDescending(d => physical.Take(2000).Sum(line =>
        {
            int count = CountDelimiters(line, d, candidates);
            return count >= 2 ? count : 0;
        })).First();
        // A labeled table remains authoritative when another cell has more delimiters.
        char firstHeaderDelimiter = candidates.FirstOrDefault(candidate => physical.Any(line =>
        {
            try { return HasHeaders(Split(line, candidate)); }
            catch (InvalidDataException) { return false; }
        }));
        // The char default '\0' means no line had recognizable headers, so the count-based choice
        // stays.
        if (firstHeaderDelimiter != default) delimiter = firstHeaderDelimiter;
        // Runs only when no line has two or more of any candidate, so the text has no usable
        // delimiter.
        if (candidates.All(c => physical.Take(2000).Sum(line =>
        {
            int count = CountDelimiters(line, c, candidates);
            return count >= 2 ? count : 0;
        }) == 0))
        {
            // Runs of two or more spaces are tried first. This result is used only when every
            // non-blank line yields at least 3 cells.
            var columns = physical.Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => Regex.Split(l.Trim(), @"\s{2,}").ToList()).ToList();
            if (columns.Count > 0 && columns.All(r => r.Count >= 3)) return columns;
            // Single whitespace is the next try and needs exactly 3 tokens on every line. If both
            // tries fail, parsing continues below with the delimiter already chosen.
            var rows = physical.Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => Regex.Split(l.Trim(), @"\s+").ToList()).ToList();
            if (rows.Count > 0 && rows.All(r => r.Count == 3)) return rows;
        }
        // Rejoins the lines and cuts only on newlines outside quotes, so a quoted field that
        // contains a line break stays in one record.
        var records = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, fieldStart = true;
        var text2 = string.Join("\n", physical);
        for (int i = 0; i < text2.Length; i++)
        {
            var ch = text2[i];
            // A doubled quote inside a quoted field is kept as two characters so that Split later
            // collapses it to one quote.
            if (ch == '"' && quoted && i + 1 < text2.Length && text2[i + 1] == '"') { current.Append("\"\""); i++; continue; }
            // A quote toggles state only inside a quoted field or at a field start, so a mid-field
            // inch mark such as 5" stays literal.
            if (ch == '"' && (quoted || fieldStart)) quoted = !quoted;
            if (ch == '\n' && !quoted) { records.Add(current.ToString()); current.Clear(); fieldStart = true; continue; }
            current.Append(ch);
            // A delimiter starts a new field, and whitespace after it keeps the field-start state.
            if (!quoted && ch == delimiter) fieldStart = true;
            else if (!char.IsWhiteSpace(ch)) fieldStart = false;
        }
        if (quoted) throw new InvalidDataException("Hay un campo con comillas sin cerrar.");
        // Keeps a last record that has no trailing newline.
        if (current.Length > 0) records.Add(current.ToString());
        var rowsOut = new List<List<string>>();
        foreach (var record in records)
        {
            var c = Split(record, delimiter);
            if (delimiter == '|')
            {
                // Markdown pipe rows like "| a | b |" split to "", a, b, "" and lose both empty
                // edge cells.
                if (c.Count > 0 && c[0].Length == 0) c.RemoveAt(0);
                if (c.Count > 0 && c[^1].Length == 0) c.RemoveAt(c.Count - 1);
            }
            // Skips Markdown alignment rows such as "---" or ":--:", where every cell is dashes
            // with optional colons.
            if (c.Count > 0 && c.All(cell => Regex.IsMatch(cell.Trim(), @"^:?-{2,}:?$"))) continue;
            rowsOut.Add(c);
        }
        return rowsOut;
    }
    /// <summary>
    /// Counts the delimiter outside quotes. A quote opens only at line start or right after any
    /// candidate character, not after a space.
    /// </summary>
    static int CountDelimiters(string line, char delimiter, char[] candidates)
    {
        bool quoted = false; int count = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"' && (quoted || i == 0 || candidates.Contains(line[i - 1])))
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { i++; continue; }
                quoted = !quoted; continue;
            }
            if (!quoted && line[i] == delimiter) count++;
        }
        return count;
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a row qualifies with both X and Y roles or with both
    /// BEARING and DIST.
    /// </summary>
    static bool HasHeaders(List<string> row) =>
        row.Any(c => SurveyColumnNames.Role(c) == "X") && row.Any(c => SurveyColumnNames.Role(c) == "Y")
        || row.Any(c => SurveyColumnNames.Role(c) == "BEARING") && row.Any(c => SurveyColumnNames.Role(c) == "DIST");
    /// <summary>
    /// Cuts one record on the separator outside quotes and trims every cell. Enclosing quotes are
    /// removed and "" inside quotes becomes one quote. An empty line yields a single empty cell.
    /// </summary>
    static List<string> Split(string line, char sep)
    {
        var cells = new List<string>(); var current = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // A quote opens a field only while the cell so far is blank.
            if (ch == '"' && (quoted || current.ToString().Trim().Length == 0))
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; continue; }
                quoted = !quoted; continue;
            }
            if (ch == sep && !quoted) { cells.Add(current.ToString().Trim()); current.Clear(); continue; }
            current.Append(ch);
        }
        if (quoted) throw new InvalidDataException("Hay un campo con comillas sin cerrar.");
        cells.Add(current.ToString().Trim());
        return cells;
    }
    public static List<List<string>> ReadHtml(string html)
    {
        // This cap is lower than Read's, so large HTML passed through Read can still be rejected
        // here.
        if (html.Length > 2_000_000) throw new InvalidDataException("La tabla copiada supera el tamaño permitido.");
        var result = new List<List<string>>();
        foreach (Match table in Regex.Matches(html, @"<table\b[^>]*>(.*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Maps each column index to the text of a rowspan cell and the number of later rows it
            // still fills, kept across the rows of one table.
            var spans = new Dictionary<int, (string Text, int Remaining)>();
            foreach (Match tr in Regex.Matches(table.Groups[1].Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var row = new SortedDictionary<int, string>();
                // Pending rowspans fill the row before its own cells are placed. With rowspan=3,
                // the entry is stored with 2 remaining, then falls to 1, then is removed.
                foreach (var span in spans.ToList()) { row[span.Key] = span.Value.Text; if (span.Value.Remaining <= 1) spans.Remove(span.Key); else spans[span.Key] = (span.Value.Text, span.Value.Remaining - 1); }
                int column = 0;
                foreach (Match cell in Regex.Matches(tr.Groups[1].Value, @"<t[dh]\b([^>]*)>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    while (row.ContainsKey(column)) column++;
                    // Reads the numeric colspan or rowspan attribute, clamped to 1–100, and
                    // defaults to 1.
                    int Span(string key)
                    {
                        var match = Regex.Match(cell.Groups[1].Value, key + @"\s*=\s*['"" ]?(\d+)", RegexOptions.IgnoreCase);
                        return match.Success ? Math.Clamp(int.Parse(match.Groups[1].Value), 1, 100) : 1;
                    }
                    // Inner tags become spaces, entities are decoded and non-breaking spaces
                    // become ordinary ones.
                    var value = WebUtility.HtmlDecode(Regex.Replace(cell.Groups[2].Value, "<[^>]+>", " ")).Replace('\u00A0', ' ').Trim();
                    int colspan = Span("colspan"), rowspan = Span("rowspan");
                    // A colspan repeats the value in every column it covers, and each of those
                    // columns is queued for any rowspan.
                    for (int i = 0; i < colspan; i++) { row[column + i] = value; if (rowspan > 1) spans[column + i] = (value, rowspan - 1); }
                    column += colspan;
                }
                // Pads the row to its highest column index, filling gaps with empty strings. A row
                // with no cells and no pending spans adds nothing.
                if (row.Count > 0) result.Add(Enumerable.Range(0, row.Keys.Max() + 1).Select(i => row.GetValueOrDefault(i, "")).ToList());
            }
            // An empty row separates consecutive tables in the result.
            result.Add([]);
        }
        return result.Count > 0 ? result : throw new InvalidDataException("No hay una tabla HTML en el portapapeles.");
    }
}
