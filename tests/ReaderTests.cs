/*
 * Tests the reader program MelteRio.GeoSite.Reader.dll as a separate dotnet process, through
 * RunReader. It has an --excel mode that writes each workbook sheet as rows of strings, and a
 * two-argument OCR mode that reads a pages JSON and writes recognized words with line indices.
 * NativePdfReader.Read is also called in-process on a PDF built with PdfPig. Each test works in
 * its own new temporary directory.
 */
using System.Diagnostics;
using System.Text.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace MelteRio.Tests;

public class ReaderTests
{
    /// <summary>
    /// Runs the reader with the given arguments. It returns the exit code and all of standard
    /// error, so failed assertions can show the reader's error text.
    /// </summary>
    static (int Exit, string Error) RunReader(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MelteRio.GeoSite.Reader.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so a full error pipe cannot stall
        // the child while the test waits.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void ExcelModeWritesEverySheetInWorkbookOrder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(dir, "derrotero.xls");
        IWorkbook book = new HSSFWorkbook();
        // Zeta is created before Alfa, so the order check can tell workbook order from
        // alphabetical order.
        var sheet = book.CreateSheet("Zeta");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("EST");
        header.CreateCell(1).SetCellValue("DISTANCIA");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("1-2");
        // A numeric cell; the JSON is expected to carry it back as the string "12.5".
        row.CreateCell(1).SetCellValue(12.5);
        book.CreateSheet("Alfa").CreateRow(0).CreateCell(0).SetCellValue("vacía");
        using (var stream = File.Create(input)) book.Write(stream);
        var output = Path.Combine(dir, "result.json");

        var (exit, error) = RunReader("--excel", input, output);

        // The captured standard error is the assertion message, so a failing run shows the
        // reader's error.
        Assert.True(exit == 0, error);
        using var json = JsonDocument.Parse(File.ReadAllText(output));
        var sheets = json.RootElement.GetProperty("Sheets");
        Assert.Equal(new[] { "Zeta", "Alfa" }, sheets.EnumerateArray().Select(s => s.GetProperty("Name").GetString()));
        var rows = sheets[0].GetProperty("Rows");
        Assert.Equal("DISTANCIA", rows[0][1].GetString());
        Assert.Equal("12.5", rows[1][1].GetString());
    }

    [Fact]
    public void ExcelModeReportsMissingWorkbook()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (exit, error) = RunReader("--excel", Path.Combine(dir, "nada.xls"), Path.Combine(dir, "out.json"));
        // A missing workbook gives exit code 2 and a Spanish message on standard error.
        Assert.Equal(2, exit);
        Assert.Contains("No se encuentra el libro de Excel.", error);
    }

    [Fact]
    public void OcrModeReadsCoordinateTableCells()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var raster = Path.Combine(AppContext.BaseDirectory, "data", "coordinate-table.png");
        var input = Path.Combine(dir, "pages.json");
        // One page points at a 520 × 130 test image with an empty Words list, so every expected
        // word must come from reading the raster.
        File.WriteAllText(input, JsonSerializer.Serialize(new[] { new { PageNumber = 1, RasterPath = raster, Width = 520, Height = 130, Words = Array.Empty<object>() } }));
        var output = Path.Combine(dir, "ocr.json");

        var (exit, error) = RunReader(input, output);

        Assert.True(exit == 0, error);
        using var json = JsonDocument.Parse(File.ReadAllText(output));
        var page = json.RootElement[0];
        // Groups words by LineIndex and joins each group with spaces; GroupBy keeps first-seen
        // order, so the lines come out top to bottom as emitted.
        var lines = page.GetProperty("Words").EnumerateArray()
            .GroupBy(w => w.GetProperty("LineIndex").GetInt32())
            .Select(g => string.Join(" ", g.Select(w => w.GetProperty("Text").GetString())))
            .ToList();
        Assert.Equal(new[] { "EST NORTE ESTE", "1 2150.25 4830.75", "2 2188.40 4871.10" }, lines);
        Assert.Equal(1, page.GetProperty("Scale").GetDouble());
    }

    [Fact]
    public void OcrModeFailsOnMissingPagesFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (exit, error) = RunReader(Path.Combine(dir, "pages.json"), Path.Combine(dir, "ocr.json"));
        // A missing pages file ends with a nonzero exit and an exception name in standard error,
        // and no output file is written.
        Assert.NotEqual(0, exit);
        Assert.Contains("FileNotFoundException", error);
        Assert.False(File.Exists(Path.Combine(dir, "ocr.json")));
    }

    [Fact]
    public void NativePdfReaderGivesWordsFromTopOfPage()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // The page is 595 × 842 points. PDF y grows upward, so text at y = 800 sits above text at
        // 780.
        var pdfPage = builder.AddPage(595, 842);
        foreach (var (text, x, y) in new[] { ("EST", 50, 800), ("DISTANCIA", 150, 800), ("1-2", 50, 780), ("12.50", 150, 780) })
            pdfPage.AddText(text, 12, new PdfPoint(x, y), font);
        var input = Path.Combine(dir, "tabla.pdf");
        File.WriteAllBytes(input, builder.Build());
        var output = Path.Combine(dir, "pdf.json");

        NativePdfReader.Read(input, output);

        using var json = JsonDocument.Parse(File.ReadAllText(output));
        Assert.True(json.RootElement.GetProperty("native").GetBoolean());
        var page = json.RootElement.GetProperty("pages")[0];
        Assert.Equal(1, page.GetProperty("page").GetInt32());
        var words = page.GetProperty("words").EnumerateArray().ToList();
        // The words come in reading order: the header row left to right, then the data row.
        Assert.Equal(new[] { "EST", "DISTANCIA", "1-2", "12.50" }, words.Select(w => w.GetProperty("t").GetString()));
        var top = words[0].GetProperty("y").GetDouble();
        // The baseline at 800 lies 842 − 800 = 42 from the top, and the range down to 30 allows
        // the word's top to sit above the baseline at font size 12.
        Assert.InRange(top, 30, 42);
        // The second row's baseline is 842 − 780 = 62 from the top, so its y is larger once
        // measured downward.
        Assert.True(words[2].GetProperty("y").GetDouble() > top);
    }
}
