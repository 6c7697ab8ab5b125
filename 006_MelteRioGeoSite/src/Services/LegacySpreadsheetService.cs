/*
 * Reads a legacy XLS workbook by running a bundled reader executable as a child process, which
 * writes the workbook as JSON into a fresh temporary folder. The JSON sheets are deserialized, and
 * each sheet holding any non-blank cell goes to DerroteroTableReader.ReadRows, whose datasets are
 * collected. The run is capped at one minute and also honours the caller's token. The temporary
 * folder is removed afterwards whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class LegacySpreadsheetService
{
    public static async Task<List<DerroteroDataset>> ReadAsync(
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var applicationDirectory = Path.GetDirectoryName(
            typeof(LegacySpreadsheetService).Assembly.Location)!;
        var readerPath = Path.Combine(
            applicationDirectory,
            "Readers",
            "MelteRio.GeoSite.Reader.exe");
        if (!File.Exists(readerPath))
        {
            throw new FileNotFoundException(
                "Falta el lector local de Excel. Reinstala el paquete completo de GeoSite.",
                readerPath);
        }

        var workingDirectory = Path.Combine(
            Path.GetTempPath(),
            "ExampleStudio.GeoSite",
            "Excel");
        // A new GUID folder for each call keeps concurrent reads from sharing one result.json.
        var instanceDirectory = Path.Combine(
            workingDirectory,
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(instanceDirectory);
        var resultPath = Path.Combine(instanceDirectory, "result.json");
        var startInfo = new ProcessStartInfo(readerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = applicationDirectory
        };
        // ArgumentList passes each value as a separate argument, so paths with spaces need no
        // quoting. The input path is made absolute because the child runs in the application
        // folder, not the caller's current directory.
        foreach (var argument in new[] { "--excel", Path.GetFullPath(path), resultPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Linking to the caller's token means the wait ends on either caller cancellation or the
        // one-minute timer.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeoutCancellation.CancelAfter(TimeSpan.FromMinutes(1));
        using var process = new Process { StartInfo = startInfo };
        try
        {
            GeoSiteLog.Write(
                "EXCEL_START",
                $"Formato=XLS; archivo={Path.GetFileName(path)}; lector local");
            if (!process.Start())
            {
                throw new InvalidDataException("No se pudo iniciar el lector de Excel.");
            }

            // Both streams start draining before the wait so the child cannot block on a full pipe
            // buffer.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            try
            {
                await process.WaitForExitAsync(timeoutCancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                    }
                }
                catch
                {
                    // El proceso pudo terminar al mismo tiempo que agotó el límite.
                }
                // After the kill, the code waits without a token and awaits both reads so the
                // child and its pipes finish before the exception leaves.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                await outputTask.ConfigureAwait(false);
                await errorTask.ConfigureAwait(false);
                // If the caller cancelled, that cancellation propagates as such. Otherwise the
                // timer fired, and it is reported as a timeout.
                cancellationToken.ThrowIfCancellationRequested();
                throw new InvalidDataException(
                    "La lectura de Excel excedió un minuto. Divide el libro y vuelve a intentarlo.");
            }
            var error = (await errorTask.ConfigureAwait(false)).Trim();
            var output = await outputTask.ConfigureAwait(false);
            // A non-zero exit or a missing result file counts as failure. Standard error is cut to
            // its first 1200 characters, so a 5000-character message keeps only 1200.
            if (process.ExitCode != 0 || !File.Exists(resultPath))
            {
                throw new InvalidDataException(
                    $"No se pudo leer el libro XLS: {(error.Length > 1200 ? error[..1200] : error)}");
            }

            await using var resultStream = File.OpenRead(resultPath);
            // No serializer options are passed, so JSON property names must match Sheets, Name and
            // Rows as written. A literal null document raises the empty-result error.
            var workbook = await JsonSerializer.DeserializeAsync<Workbook>(
                    resultStream,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("El lector de Excel devolvió un resultado vacío.");

            var datasets = new List<DerroteroDataset>();
            foreach (var sheet in workbook.Sheets)
            {
                if (sheet.Rows.Any(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell))))
                {
                    // The label joins the file name without extension and the sheet name. For
                    // example, "roads.xls" with sheet "Hoja1" gives "roads · Hoja1".
                    datasets.AddRange(DerroteroTableReader.ReadRows(
                        path,
                        sheet.Rows,
                        "XLS",
                        $"{Path.GetFileNameWithoutExtension(path)} · {sheet.Name}"));
                }
            }
            GeoSiteLog.Write(
                "EXCEL_COMPLETE",
                $"Formato=XLS; hojas={workbook.Sheets.Count}; tablas={datasets.Count}; valores guardados en el archivo");
            return datasets;
        }
        finally
        {
            var fullInstanceDirectory = Path.GetFullPath(instanceDirectory);
            var fullWorkingDirectory = Path.GetFullPath(workingDirectory);
            // The folder is deleted only when its full path lies strictly inside the working
            // directory, compared case-insensitively. Deletion errors are ignored.
            if (fullInstanceDirectory.StartsWith(
                    fullWorkingDirectory + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(instanceDirectory, true);
                }
                catch
                {
                }
            }
        }
    }

    private sealed class Workbook
    {
        public List<Sheet> Sheets { get; set; } = new();
    }

    private sealed class Sheet
    {
        public string Name { get; set; } = "";
        public List<List<string>> Rows { get; set; } = new();
    }
}
