/*
 * Runs OCR on a local image or PDF by launching the bundled Ocr\RecognizeDocument.ps1 script under
 * Windows PowerShell, which writes its result as JSON into a fresh temporary work folder.
 * RecognizeAsync first checks the platform, the input and the script. It then waits for the script
 * under a two-minute limit linked to the caller's token, reads and checks the page list, and logs
 * the start and the completion or failure. The work folder is removed whether the call succeeds or
 * throws.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Reconoce documentos mediante el motor OCR local de Windows. Ningún archivo sale de la máquina.
/// </summary>
public static class VisualOcrService
{
    /// <summary>
    /// Compared without regard to case, so ".PDF" and ".Jpg" are accepted.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".pdf"
    };

    public static async Task<IReadOnlyList<OcrPage>> RecognizeAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("El OCR local necesita Windows.");

        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("No se encuentra el archivo para leer.", fullPath);
        if (!Extensions.Contains(Path.GetExtension(fullPath))) throw new NotSupportedException("El OCR admite PNG, JPG, TIFF, BMP y PDF.");
        // The limit is 104,857,600 bytes, so a file of exactly that size is still accepted.
        if (new FileInfo(fullPath).Length > 100L * 1024 * 1024)
            throw new InvalidDataException("El archivo supera 100 MB. Divide o reduce el documento para leerlo.");

        var directory = Path.GetDirectoryName(typeof(VisualOcrService).Assembly.Location)
            ?? throw new InvalidOperationException("No se pudo localizar la carpeta de GeoSite.");
        var script = Path.Combine(directory, "Ocr", "RecognizeDocument.ps1");
        if (!File.Exists(script)) throw new FileNotFoundException("Falta el lector OCR local. Reinstala el paquete completo de GeoSite.", script);
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powerShell)) throw new FileNotFoundException("Windows PowerShell 5.1 no está disponible para ejecutar el OCR local.", powerShell);

        // A new GUID per call keeps concurrent recognitions from sharing a work folder or result
        // file.
        var work = Path.Combine(Path.GetTempPath(), "3DS.GeoSite", "OCR", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var outputPath = Path.Combine(work, "result.json");
        var start = new ProcessStartInfo(powerShell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directory
        };
        // ArgumentList passes each entry as its own argument, so paths that contain spaces reach
        // the script intact.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
                     "-InputPath", fullPath, "-OutputPath", outputPath, "-WorkFolder", work })
            start.ArgumentList.Add(argument);

        var timer = Stopwatch.StartNew();
        GeoSiteLog.Write("OCR_START", $"Archivo={Path.GetFileName(fullPath)}; motor=Windows raster + OCR local; local=true");
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on the caller's cancellation or after two minutes, and the catch
        // below tells the two apart.
        linkedCancellation.CancelAfter(TimeSpan.FromMinutes(2));
        using var process = new Process { StartInfo = start };
        try
        {
            if (!process.Start()) throw new InvalidOperationException("No se pudo iniciar el lector OCR local.");
            // Both streams are drained before waiting for exit. If the redirected pipes were left
            // unread, the script could block on a full buffer and never exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            try { await process.WaitForExitAsync(linkedCancellation.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops any child processes of the script. A failed
                // kill is ignored, and the reads are awaited so both tasks finish before throwing.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                _ = await outputTask.ConfigureAwait(false);
                _ = await errorTask.ConfigureAwait(false);
                // If the caller cancelled, this throws OperationCanceledException. Otherwise the
                // two-minute timer fired, and the resulting TimeoutException is logged by the
                // outer catch as OCR_FAILED rather than OCR_CANCELLED.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("El OCR excedió dos minutos. Divide el PDF o reduce la imagen e inténtalo de nuevo.");
            }
            var error = await errorTask.ConfigureAwait(false);
            _ = await outputTask.ConfigureAwait(false);
            // A cancellation that arrives after the script has exited still stops the call before
            // any results are read.
            cancellationToken.ThrowIfCancellationRequested();
            if (process.ExitCode != 0 || !File.Exists(outputPath))
            {
                var message = error.Trim();
                // Only the first 1,600 characters of standard error go into the exception message.
                if (message.Length > 1600) message = message[..1600];
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(message)
                        ? "El OCR local no pudo leer el documento. Comprueba el archivo y los idiomas OCR de Windows."
                        : $"El OCR local no pudo leer el documento: {message}");
            }

            // The stream is disposed when the try block ends, before the finally deletes its
            // folder. Deserialization honours only the caller's token, not the two-minute limit.
            await using var stream = File.OpenRead(outputPath);
            var pages = await JsonSerializer.DeserializeAsync<List<OcrPage>>(
                             stream,
                             new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                             cancellationToken)
                             .ConfigureAwait(false)
                         ?? throw new InvalidDataException("El OCR devolvió un documento vacío.");
            // This fails only when every page has no words, so a document with some blank pages
            // still passes.
            if (pages.Count == 0 || pages.All(page => page.Words.Count == 0))
                throw new InvalidDataException("No se reconoció texto. Usa una captura con mayor resolución y sin recortes de la tabla.");
            if (pages.Any(page => page.Width <= 0 || page.Height <= 0 ||
                page.Words.Any(word => !double.IsFinite(word.Left) || !double.IsFinite(word.Top)
                    || !double.IsFinite(word.Width) || !double.IsFinite(word.Height))))
                throw new InvalidDataException("El OCR devolvió posiciones de texto inválidas.");
            // Reading pages[0] is safe here because an empty list was rejected above.
            GeoSiteLog.Write("OCR_COMPLETE",
                $"Paginas={pages.Count}; palabras={pages.Sum(page => page.Words.Count)}; " +
                $"segundos={timer.Elapsed.TotalSeconds:F2}; motor={pages[0].Engine}; idioma={pages[0].Language}; requiere_revision=true");
            return pages;
        }
        catch (Exception ex)
        {
            GeoSiteLog.Write(ex is OperationCanceledException ? "OCR_CANCELLED" : "OCR_FAILED",
                $"Archivo={Path.GetFileName(fullPath)}; segundos={timer.Elapsed.TotalSeconds:F2}", ex);
            throw;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }
}
