/*
 * Extracts every word and its position from a PDF with PdfPig and writes them as JSON, one entry
 * per page. Size, page-count and word-count limits are checked first, and any breach throws before
 * the file is written.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using System.Text.Json;

internal static class NativePdfReader
{
    public static void Read(string path, string output)
    {
        const long MaxPdfBytes = 100L * 1024L * 1024L;

        // The file size is checked before opening, so an oversized PDF is rejected without being
        // parsed.
        if (new FileInfo(path).Length > MaxPdfBytes)
        {
            throw new InvalidDataException("El PDF supera 100 MB. Divide el documento.");
        }

        using var pdf = PdfDocument.Open(path);

        if (pdf.NumberOfPages > 200)
        {
            throw new InvalidDataException("El PDF supera 200 páginas. Selecciona las páginas de tablas.");
        }

        const int MaxWords = 2_000_000;

        var pages = new List<object>();
        var total = 0;

        foreach (var page in pdf.GetPages())
        {
            // PDF coordinates start at the bottom left, so y is measured down from the top edge: a
            // page 792 high with Top at 700 gives y 92.
            var words = page.GetWords(NearestNeighbourWordExtractor.Instance)
                .Select(w => new
                {
                    t = w.Text,
                    x = w.BoundingBox.Left,
                    y = page.Height - w.BoundingBox.Top,
                    width = w.BoundingBox.Width,
                    height = w.BoundingBox.Height
                })
                .ToList();

            total += words.Count;

            // The running total covers all pages so far and is checked only after a whole page is
            // extracted.
            if (total > MaxWords)
            {
                throw new InvalidDataException("El documento contiene demasiado texto. Divide sus páginas.");
            }

            // native is false for a page that yields no words.
            pages.Add(new
            {
                page = page.Number,
                width = page.Width,
                height = page.Height,
                words,
                native = words.Count > 0
            });
        }

        File.WriteAllText(output, JsonSerializer.Serialize(new { pages, native = true }));
    }
}
