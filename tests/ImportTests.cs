/*
 * Runs each kind of survey source through the import entry point and checks the parsed points,
 * area, perimeter, closure and messages. Files are written to one temporary folder shared by the
 * class, and Points reduces a result to a single comparable string. Other tests use the table
 * reader directly, as the window does for its edited grid and for OCR pages. They also cover
 * completing blanks from legs and saving and reloading a recent import.
 */
using MelteRio.GeoSite.Services;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MelteRio.Tests;

// Each source kind goes through DerroteroImportService, the window's entry, on a small file made for it.
public class ImportTests
{
    /// <summary>
    /// The folder is created once per test run and shared by every test here. Each test writes its
    /// own file name into it.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    static string Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The format 0.### drops trailing zeros, so 500000.0 prints as 500000 and 0.5 as 0.5, giving
    /// exact strings to compare.
    /// </summary>
    static string Points(DerroteroImportResult result) =>
        string.Join(" ", result.Points.Select(p => $"{p.DisplayId}:{p.EastingMeters:0.###},{p.NorthingMeters:0.###}"));

    [Fact]
    public void CoordinateTableGivesItsPointsAreaAndPerimeter()
    {
        var result = DerroteroImportService.Import(Write("lote.csv", "Vertice,Este,Norte\n1,500000,2000000\n2,500100,2000000\n3,500100,2000050\n4,500000,2000050\n"));

        Assert.Equal("Importados 4 vértices en 1 bloque(s) de datos.", result.Message);
        Assert.Equal("1:500000,2000000 2:500100,2000000 3:500100,2000050 4:500000,2000050", Points(result));
        Assert.Equal(5000, result.Datasets[0].CalculatedAreaSquareMeters, 6);
        Assert.Equal(300, result.Datasets[0].CalculatedPerimeterMeters, 6);
    }

    [Fact]
    public void BearingDistanceTableIsWalkedFromTheOriginAndCloses()
    {
        var result = DerroteroImportService.Import(Write("rumbos.txt",
            "EST\tPV\tRUMBO\tDISTANCIA\n1\t2\tN 90°00'00\" E\t100.00\n2\t3\tN 00°00'00\" E\t50.00\n3\t4\tS 90°00'00\" W\t100.00\n4\t1\tS 00°00'00\" E\t50.00\n"));

        var dataset = Assert.Single(result.Datasets);
        Assert.True(dataset.RelativeFromBearings);
        // Walked from (0,0): N 90° E 100 gives (100,0), N 0° E 50 gives (100,50), S 90° W 100
        // gives (0,50), and S 0° E 50 returns to (0,0). The closure error is therefore zero and
        // the rectangle's area is 100 × 50 = 5000.
        Assert.Equal("1:0,0 2:100,0 3:100,50 4:0,50", Points(result));
        Assert.Equal(0, dataset.ClosureErrorMeters!.Value, 6);
        Assert.Equal(5000, dataset.CalculatedAreaSquareMeters, 6);
    }

    // Seconds closed by two apostrophes, as layouts write them; OCR may also read the degree sign as 0.
    [Fact]
    public void BearingsWithSecondsClosedByTwoApostrophesAreRead()
    {
        var result = DerroteroImportService.Import(Write("rumbos-apostrofos.txt",
            "EST\tPV\tRUMBO\tDISTANCIA\n1\t2\tN 90°00'00'' E\t100.00\n2\t3\tN 00°00'00'' E\t50.00\n3\t4\tS 90°00'00'' W\t100.00\n4\t1\tS 00°00'00'' E\t50.00\n"));
        Assert.Equal("1:0,0 2:100,0 3:100,50 4:0,50", Points(result));

        // In "S 28044'42''", the 0 after 28 is taken as a misread degree sign, giving 28°44'42".
        // The row is still kept, and a warning asks for a check against the image.
        var ocr = BearingTraverseService.Read("plano.pdf", [["S 28044'42'' E", "10"]], 0, 1, "", ocr: true);
        Assert.Single(ocr.Rows);
        Assert.Contains("Fila 1: posible ° leído como 0. Fuente «S 28044'42'' E» → interpretación «S 28°44'42\" E». Confirma en la imagen.", ocr.Warnings);
    }

    // The window re-reads its edited table this way.
    [Fact]
    public void RowWithoutPointNameIsReportedByItsRowInTheFile()
    {
        var dataset = Assert.Single(DerroteroTableReader.ReadRows("lote", [["Vertice", "Este", "Norte"], ["1", "0", "0"], ["", "", ""], ["", "100", "0"], ["3", "100", "50"]], "CSV"));
        // Rows are numbered as they appear in the source, with the header as row 1. The wholly
        // blank third row raises no error. The fourth row has coordinates but no name, so it is
        // the single error reported.
        Assert.StartsWith("Fila 4: falta el nombre del punto", Assert.Single(dataset.Errors));
    }

    [Fact]
    public void CurveRowAddsItsArcToAreaAndPerimeter()
    {
        var result = DerroteroImportService.Import(Write("curva.csv",
            "PUNTO,ESTE,NORTE,CENTRO X,CENTRO Y,RADIO,SENTIDO\n1,0,0,,,,\n2,100,0,100,50,50,CCW\n3,100,100,,,,\n4,0,100,,,,\n"));

        var dataset = Assert.Single(result.Datasets);
        Assert.NotNull(result.Points[1].OutgoingArc);
        // Point 2 carries an arc centred at (100,50) with radius 50, ending at (100,100), which
        // replaces the east side with an outward half circle. Area is 100² + π·50²/2 = 10000 +
        // 1250π. Perimeter is three straight sides of 100 plus π·50.
        Assert.Equal(10000 + Math.PI * 1250, dataset.CalculatedAreaSquareMeters, 3);
        Assert.Equal(300 + Math.PI * 50, dataset.CalculatedPerimeterMeters, 3);
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    public void WorkbookSheetIsReadAsACoordinateTable(string extension)
    {
        var path = Path.Combine(Dir, "hoja" + extension);
        IWorkbook book = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
        var sheet = book.CreateSheet("Lote");
        string[][] rows = [["V", "X", "Y"], ["1", "10", "10"], ["2", "30", "10"], ["3", "30", "40"]];
        // The header goes in as text cells and the data as numeric cells, so the reader has to
        // handle both cell types. This is done for both the legacy .xls and the .xlsx workbook.
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            for (var c = 0; c < 3; c++)
                if (r == 0) row.CreateCell(c).SetCellValue(rows[r][c]); else row.CreateCell(c).SetCellValue(double.Parse(rows[r][c]));
        }
        using (var stream = File.Create(path)) book.Write(stream);

        var result = DerroteroImportService.Import(path);

        Assert.True(result.ParsedCoordinates, result.Message);
        Assert.Equal("1:10,10 2:30,10 3:30,40", Points(result));
        // The triangle (10,10), (30,10), (30,40) has legs of 20 and 30, so its area is 20 × 30 / 2
        // = 300.
        Assert.Equal(300, result.Datasets[0].CalculatedAreaSquareMeters, 6);
    }

    [Fact]
    public void PastedTableIsSavedAndImportedLikeAFile()
    {
        var path = ClipboardImportSource.SaveTable("Punto\tEste\tNorte\n1\t0\t0\n2\t40\t0\n3\t40\t30\n", Dir);

        Assert.Equal("1:0,0 2:40,0 3:40,30", Points(DerroteroImportService.Import(path)));
        // Text with only one line cannot hold a header and data, so SaveTable rejects it.
        Assert.Throws<ArgumentException>(() => ClipboardImportSource.SaveTable("una sola fila", Dir));
    }

    [Fact]
    public void EmptyMissingOrUnsupportedFilesEachGiveTheirOwnMessage()
    {
        Assert.StartsWith("Archivo leído, pero 1 bloque(s) no tienen coordenadas en metros válidas.", DerroteroImportService.Import(Write("vacio.csv", "")).Message);
        Assert.Equal("El archivo no existe o no se puede acceder.", DerroteroImportService.Import(Path.Combine(Dir, "no.csv")).Message);
        Assert.StartsWith("Formato no soportado.", DerroteroImportService.Import(Write("lote.dwg", "x")).Message);
    }
    [Fact]
    public void CompletionFillsBlankCoordinatesFromTheLegs()
    {
        var result = DerroteroImportService.Import(Write("completar.csv", "Vertice,Este,Norte\n1,500000,2000000\n2,500100,2000000\n3,500100,2000050\n4,500000,2000050\n"));
        var table = ArrivalSurveyTable.FromPoints(result.Points);
        // Row 2 is the third vertex, (500100, 2000050). Clearing its cells in columns 7, 8 and 3
        // leaves the completion to rebuild them from the neighbouring legs.
        table.Rows[2][7] = ""; table.Rows[2][8] = ""; table.Rows[2][3] = "";

        var report = SurveyTableCompletion.Complete(table);

        // Column 7 gets the northing back and column 8 the easting, and the report marks the cell
        // at row 2, column 7 as calculated.
        Assert.Equal("2000050", table.Rows[2][7].ToString());
        Assert.Equal("500100", table.Rows[2][8].ToString());
        Assert.Contains(report.Calculated, c => c.Row == 2 && c.Column == 7);
    }

    [Fact]
    public void RecentImportComesBackWithItsPoints()
    {
        // The environment variable sends the store to a fresh folder, so Save and Load do not
        // touch a real recent-import file.
        Environment.SetEnvironmentVariable("MELTERIO_GEOSITE_RECENT_DIR", Directory.CreateTempSubdirectory().FullName);
        var result = DerroteroImportService.Import(Write("reciente.csv", "Vertice,Este,Norte\n1,0,0\n2,100,0\n3,100,50\n4,0,50\n"));

        RecentImportStore.Save("lote", new RecentImportSnapshot(1, "reciente.csv", result.Datasets, result.Datasets[0].Id, true, DateTimeOffset.Now));
        var back = RecentImportStore.Load("lote")!;

        Assert.Equal(Points(result), string.Join(" ", back.Datasets[0].Points.Select(p => $"{p.DisplayId}:{p.EastingMeters:0.###},{p.NorthingMeters:0.###}")));
        Assert.Equal(5000, back.Datasets[0].CalculatedAreaSquareMeters, 6);
    }

    // The reader's result JSON as VisualOcrService reads it: Tesseract's words miss point 12, Windows OCR's (Signals) do not.
    [Fact]
    public void SecondOcrReadingWinsWhereTheFirstMissesAPointName()
    {
        static object Word(string text, double left, double top) => new { Text = text, Left = left, Top = top, Width = 60, Height = 12 };
        string[][] table = [["PUNTO", "ESTE", "NORTE"], ["10", "500000", "2000000"], ["11", "500100", "2000000"], ["12", "500100", "2000050"], ["13", "500000", "2000050"]];
        var signals = table.SelectMany((row, r) => row.Select((text, c) => Word(text, 40 + c * 120, 40 + r * 30))).ToList();
        // The words are laid out row by row with three per row, so index 9 is row 3, column 0,
        // which is the name "12". Dropping it leaves the first word list without that point, while
        // Signals keeps all of them.
        var words = signals.Where((_, i) => i != 9).ToList();
        var json = System.Text.Json.JsonSerializer.Serialize(new[] { new { PageNumber = 1, Width = 600, Height = 300, Text = "", Words = words,
            Candidates = Array.Empty<object>(), Signals = signals, Source = "Windows.Media.Ocr", Engine = "Tesseract 5.2 LSTM (local)", Language = "eng", Scale = 1.0 } });
        var pages = System.Text.Json.JsonSerializer.Deserialize<List<MelteRio.GeoSite.Models.OcrPage>>(json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        var dataset = Assert.Single(DerroteroTableReader.ReadOcr("plano.pdf", pages));

        Assert.Contains("Lectura elegida: Windows.Media.Ocr. Los motores se evaluaron por separado; no se mezclaron filas ni coordenadas.", dataset.Warnings);
        // All four point numbers, including 12, come from the single reading the warning names.
        Assert.Equal(new[] { 10, 11, 12, 13 }, dataset.Points.Select(p => p.Number));
    }
}
