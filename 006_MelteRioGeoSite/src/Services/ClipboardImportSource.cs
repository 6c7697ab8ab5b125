using System.Text;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Stores pasted structured text as an ordinary source file, so paste, OCR, Excel, and file selection all use the same parser/preview.
/// Escritorio guarda texto pegado como archivo ordinario; pegar, OCR, Excel y selección usan el mismo analizador y vista previa.
/// </summary>
public static class ClipboardImportSource
{
    public static string SaveTable(string text, string folder)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 2_000_000 || !text.Contains('\n'))
            throw new ArgumentException("Copia una tabla con varias filas. / Copy a table with multiple rows.");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "FENDELOR_CLIPBOARD_" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    // Excel's preferred HTML clipboard contains complete cells even when its plain text separates fields with blanks.
    public static string SaveHtmlTable(string html, string folder)
    {
        var rows = StructuredTextTable.ReadHtml(html);
        return SaveTable(string.Join("\n", rows.Select(row => string.Join(";", row.Select(Csv)))), folder);
    }
    internal static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
