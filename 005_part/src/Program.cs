/*
 * Runs a command-line OCR step: with "--excel" it passes two paths to LegacySpreadsheetReader and
 * sets exit code 2 on failure; otherwise it reads a JSON array of pages, runs Tesseract over each
 * page image and writes one result object per page to the second path. Every OCR pass goes through
 * Pass, which divides Tesseract's pixel boxes by per-axis scale factors so that words from
 * different images and crops share the page's own units. When a page names an existing original
 * raster, extra table-focused candidates come from grid reads, anchor-word crops, a 3× enlargement
 * and Regions, each kept as a separate reading.
 */
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Tesseract;
internal class Program
{
    private static void Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "--excel")
        {
            try { LegacySpreadsheetReader.Read(args[1], args[2]); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 2; }
            return;
        }
        // Any count other than 2 (or the 3-argument excel form) throws; args[0] is the page JSON
        // and args[1] the output file.
        if (args.Length != 2) throw new ArgumentException("Se requieren los archivos de entrada y resultado.");
        using var doc = JsonDocument.Parse(File.ReadAllText(args[0]));
        var result = new List<object>();
        // One engine, English and LSTM-only, loaded from the tessdata folder beside the
        // executable, is reused for every page and every pass below.
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.LstmOnly);
        foreach (var p in doc.RootElement.EnumerateArray())
        {
            var raster = p.GetProperty("RasterPath").GetString()!;
            using var original = Pix.LoadFromFile(raster);
            // Scale is image pixels per page unit, e.g. a 2550-px-wide raster for Width 612 gives
            // sx ≈ 4.167, and Pass divides boxes by it to get page units back.
            double sx = original.Width / p.GetProperty("Width").GetDouble(), sy = original.Height / p.GetProperty("Height").GetDouble();
            var fullWords = Pass(engine, original, PageSegMode.Auto, sx, sy);
            var candidates = new List<Candidate>();
            if (p.TryGetProperty("OriginalRasterPath", out var clean) && File.Exists(clean.GetString()!))
            {
                // The input's own "Words" are deserialized into Word records and joined with the
                // full-page OCR words, so anchor searches below see both sources.
                var signalWords = System.Linq.Enumerable.Concat(
                    System.Text.Json.JsonSerializer.Deserialize<List<Word>>(p.GetProperty("Words").GetRawText())!,
                    fullWords.Words).ToList();
                using var cleanPix = Pix.LoadFromFile(clean.GetString()!);
                // Separate factors for the original raster, since it may differ in size from
                // RasterPath.
                double gx = cleanPix.Width / p.GetProperty("Width").GetDouble(), gy = cleanPix.Height / p.GetProperty("Height").GetDouble();
                // Imágenes modestas: evaluar región detectada y otra cuadrícula por separado,
                // nunca combinar XYZ de lecturas distintas.
                if (cleanPix.Width <= 2200 && cleanPix.Height <= 2200)
                {
                    // The whole page, from (0,0) to (Width, Height), is offered to the grid reader
                    // as one region.
                    var gridRead = GridTableReader.Read(engine, clean.GetString()!, 0, 0, p.GetProperty("Width").GetDouble(), p.GetProperty("Height").GetDouble(), gx, gy);
                    if (gridRead != null) candidates.Add(gridRead);
                }
                // Detección orientada a coordenadas, ampliada desde el margen izquierdo de la tabla.
                foreach (var head in signalWords
                    .Where(w => { var c = System.Text.RegularExpressions.Regex.Replace(w.Text.ToUpperInvariant(), "[^A-Z]", ""); return c == "NORTE" || c == "NORTHING"; })
                    .Take(4))
                {
                    // Pairs each northing heading with the nearest easting heading to its right,
                    // within four of its heights vertically.
                    var integrated = signalWords
                        .Where(w => { var c = System.Text.RegularExpressions.Regex.Replace(w.Text.ToUpperInvariant(), "[^A-Z]", ""); return c == "ESTE" || c == "EASTING"; })
                        .Where(w => w.Left > head.Left && Math.Abs(w.Top - head.Top) < head.Height * 4)
                        .OrderBy(w => w.Left).FirstOrDefault();
                    if (integrated == null) continue;
                    var rowHeight = head.Height;
                    // Extends left by 4.5 times the heading gap, e.g. head at 100 and easting at
                    // 160 gives 100 − 270, clamped to 0.
                    double left = Math.Max(0, head.Left - (integrated.Left - head.Left) * 4.5);
                    double top = Math.Max(0, head.Top - rowHeight * 2);
                    double right = Math.Min(p.GetProperty("Width").GetDouble(), integrated.Left + integrated.Width + rowHeight * 5);
                    // The bottom is the full page height, so the region runs from the headings to
                    // the page foot.
                    var gridRead = GridTableReader.Read(engine, clean.GetString()!, left, top, right,
                        p.GetProperty("Height").GetDouble(), gx, gy);
                    if (gridRead != null) candidates.Add(gridRead);
                }
                if (cleanPix.Width <= 2200 && cleanPix.Height <= 2200)
                {
                    // Scaled 3× in both axes, so Pass gets gx*3 and gy*3 to keep word boxes in
                    // page units.
                    using var enlarged = cleanPix.Scale(3f, 3f);
                    var allPass = Pass(engine, enlarged, PageSegMode.Auto, gx * 3, gy * 3);
                    candidates.Add(new Candidate(allPass.Text, allPass.Words, "Tesseract · original ampliado 3×", "Original ampliado; sin mezclar coordenadas con otras lecturas", null));
                    // Words from the enlarged pass are added so the title search below can also
                    // find them.
                    signalWords.AddRange(allPass.Words);
                    foreach (var cornerWord in signalWords
                        .Where(w => System.Text.RegularExpressions.Regex.Replace(w.Text.ToUpperInvariant(), "[^A-Z]", "").EndsWith("RROTERO"))
                        .GroupBy(w => ((int)(w.Left / 15), (int)(w.Top / 15))).Select(g => g.First()).Take(2).ToList())
                    {
                        double left = Math.Max(0, cornerWord.Left - cornerWord.Width * 3), top = Math.Max(0, cornerWord.Top - cornerWord.Height);
                        double right = Math.Min(p.GetProperty("Width").GetDouble(), cornerWord.Left + cornerWord.Width * 5);
                        double bottom = Math.Min(p.GetProperty("Height").GetDouble(), cornerWord.Top + cornerWord.Height * 14);
                        // The crop is built in page units, then multiplied by gx*3 and gy*3 to
                        // land in the enlarged image's pixel coordinates.
                        var r = new Rect((int)(left * gx * 3), (int)(top * gy * 3), (int)((right - left) * gx * 3), (int)((bottom - top) * gy * 3));
                        var crop = Pass(engine, enlarged, PageSegMode.SparseText, gx * 3, gy * 3, r);
                        candidates.Add(new Candidate(crop.Text, crop.Words, "Tesseract · región de derrotero ampliada", "Región detectada por título; lectura independiente sobre original", null));
                        // Camino de tabla, sin combinar las coordenadas con el OCR completo.
                        var gridRead = GridTableReader.Read(engine, clean.GetString()!, left, top, right, bottom, gx, gy);
                        if (gridRead != null) candidates.Add(gridRead);

                        // 32-bit images go through RGB-to-gray, others through ConvertTo8(0),
                        // giving an 8-bit image for RemoveLines.
                        using var rgb = enlarged.Depth == 32 ? enlarged.ConvertRGBToGray() : enlarged.ConvertTo8(0);
                        using var noLines = rgb.RemoveLines();
                        var originalCrop = Pass(engine, noLines, PageSegMode.SparseText, gx * 3, gy * 3, r);
                        candidates.Add(new Candidate(originalCrop.Text, originalCrop.Words, "Tesseract · tabla sin líneas horizontales", "Lectura independiente; eliminación de cuadrícula horizontal", null));
                    }
                }
                // Crops use the unscaled original, so the page-unit region is multiplied only by
                // gx and gy.
                foreach (var r in Regions(signalWords, p.GetProperty("Width").GetDouble(), p.GetProperty("Height").GetDouble()))
                {
                    var pix = new Rect((int)(r.Left * gx), (int)(r.Top * gy), (int)(r.Width * gx), (int)(r.Height * gy));
                    var crop = Pass(engine, cleanPix, PageSegMode.SparseText, gx, gy, pix);
                    candidates.Add(new Candidate(crop.Text, crop.Words, "Tesseract 5.2 LSTM · región de tabla", "Original sin eliminar cuadrícula; región detectada por encabezados; lectura independiente", null));
                }
            }
            // Signals is cloned because a JsonElement needs its JsonDocument, which is disposed
            // when Main ends; Scale records the working-raster factor sx.
            result.Add(new { PageNumber = p.GetProperty("PageNumber").GetInt32(), Width = p.GetProperty("Width").GetDouble(), Height = p.GetProperty("Height").GetDouble(),
                Text = fullWords.Text, Words = fullWords.Words, Candidates = candidates,
                Signals = p.GetProperty("Words").Clone(), Source = "Windows.Media.Ocr", Engine = "Tesseract 5.2 LSTM (local)",
                Language = "eng", Preprocessing = "grayscale-grid-clean", Scale = sx });
        }
        File.WriteAllText(args[1], JsonSerializer.Serialize(result));
    }
    internal static Pass Pass(TesseractEngine engine, Pix pix, PageSegMode mode, double sx, double sy, Rect? region = null)
    {
        // With a region, recognition is limited to that pixel rectangle of pix; box coordinates
        // are still read and divided by sx and sy.
        using var page = region is { } r ? engine.Process(pix, r, mode) : engine.Process(pix, mode);
        var list = new List<Word>();
        using var it = page.GetIterator();
        it.Begin();
        int line = 0;
        do
        {
            var t = it.GetText(PageIteratorLevel.Word);
            // Blank words or words without a box are skipped, but the line counter below still
            // advances.
            if (!string.IsNullOrWhiteSpace(t) && it.TryGetBoundingBox(PageIteratorLevel.Word, out var b))
                list.Add(new Word(t.Trim(), b.X1 / sx, b.Y1 / sy, b.Width / sx, b.Height / sy, line));
            // When the current word ends its text line, the counter moves on, so words of one line
            // share a LineIndex.
            if (it.IsAtFinalOf(PageIteratorLevel.TextLine, PageIteratorLevel.Word)) line++;
        } while (it.Next(PageIteratorLevel.Word));
        return new Pass(page.GetText(), list);
    }
    /// <summary>
    /// Yields zero, one or two table rectangles in page units, anchored on centre, easting-header,
    /// column-name and area words; a missing anchor yields none.
    /// </summary>
    internal static IEnumerable<Region> Regions(List<Word> words, double width, double height)
    {
        var centres = words.Where(w => { var c = Core(w); return c == "CENTRO" || c == "CENTER" || c == "CENTRE"; }).ToList();
        if (centres.Count == 0) yield break;
        var header = words.Where(w => { var c = Core(w); return c == "X" || c == "XX" || c == "ESTE" || c == "EASTING"; })
            .Where(w => w.Top < centres[0].Top).OrderBy(w => Math.Abs(w.Top - centres[0].Top)).FirstOrDefault();
        if (header == null) yield break;
        double lineHeight = header.Height;
        var columns = words.Where(w => Math.Abs(w.Top - header.Top) < lineHeight * 3 &&
            Core(w) is "EST" or "LADO" or "RUMBO" or "POINT" or "DISTANCIA" or "V" or "STATION").ToList();
        if (columns.Count == 0) yield break;
        // The end is the first AREA word below the lowest centre word.
        var endArea = words.Where(w => Core(w) == "AREA" && w.Top > centres.Max(c => c.Top)).OrderBy(w => w.Top).FirstOrDefault();
        if (endArea == null) yield break;
        // Example with lineHeight 10, leftmost column 100, header at (400, 200) width 30 and area
        // top 600: left 80, top 170, right 490, bottom 630.
        double left = columns.Min(w => w.Left) - lineHeight * 2;
        double top = header.Top - lineHeight * 3;
        double right = header.Left + header.Width + lineHeight * 6;
        double bottom = endArea.Top + lineHeight * 3;
        // The second pass widens every side by 0.4 line heights, e.g. 76, 166, 494, 634 in the
        // example above.
        foreach (var margin in new[] { 0.0, lineHeight * .4 })
        {
            var l = Math.Max(0, left - margin); var t = Math.Max(0, top - margin);
            var rr = Math.Min(width, right + margin); var bb = Math.Min(height, bottom + margin);
            // A rectangle is kept only if, after clamping to the page, it exceeds 10 line heights
            // wide and 5 tall.
            if (rr - l > lineHeight * 10 && bb - t > lineHeight * 5) yield return new Region(l, t, rr - l, bb - t);
        }
    }
    /// <summary>
    /// Upper-cases and keeps only A–Z, so punctuation, digits and accented letters are removed
    /// rather than mapped.
    /// </summary>
    internal static string Core(Word w) => System.Text.RegularExpressions.Regex.Replace(w.Text.ToUpperInvariant(), "[^A-Z]", "");
}
/// <summary>
/// Position and size are in page units after Pass's division; LineIndex is the per-pass text-line
/// counter.
/// </summary>
internal record Word(string Text, double Left, double Top, double Width, double Height, int LineIndex);
internal record Pass(string Text, List<Word> Words);
