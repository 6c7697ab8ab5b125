using System.Diagnostics;
using System.Text.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MelteRio.Tests;

public class ReaderTests
{
    static (int Exit, string Error) RunReader(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MelteRio.GeoSite.Reader.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    public void ExcelModeWritesEverySheetInWorkbookOrder(string extension)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(dir, "derrotero" + extension);
        IWorkbook book = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
        var sheet = book.CreateSheet("Zeta");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("EST");
        header.CreateCell(1).SetCellValue("DISTANCIA");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("1-2");
        row.CreateCell(1).SetCellValue(12.5);
        book.CreateSheet("Alfa").CreateRow(0).CreateCell(0).SetCellValue("vacía");
        using (var stream = File.Create(input)) book.Write(stream);
        var output = Path.Combine(dir, "result.json");

        var (exit, error) = RunReader("--excel", input, output);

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
        Assert.Equal(2, exit);
        Assert.Contains("No se encuentra el libro de Excel.", error);
    }
}
