/*
 * Appends one-line, UTC-stamped records to a per-day log file, with a shared lock so concurrent
 * writers take turns. Any failure while writing is swallowed, so logging never affects the caller.
 */
using System.IO;
using System.Text;

namespace MelteRio.GeoSite.Services;

public static class GeoSiteLog
{
    public const string Version = "1.0.1";
    private static readonly object Sync = new();

    /// <summary>
    /// An absolute path in the environment variable overrides the default folder. A blank or
    /// relative value falls back to a folder under the per-user local application data directory.
    /// </summary>
    public static string DirectoryPath
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LOG_DIR");
            if (!string.IsNullOrWhiteSpace(custom)
                && Path.IsPathFullyQualified(custom))
            {
                return custom;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Example Studio",
                "GeoSite",
                "Logs");
        }
    }

    public static void Write(string operation, string message, Exception? error = null)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(DirectoryPath);
                var filePath = Path.Combine(
                    DirectoryPath,
                    $"GeoSite-{DateTime.UtcNow:yyyy-MM-dd}.log");
                // Carriage returns and line feeds in the message become spaces so the record stays
                // on one line. Exception text appended after it is not flattened.
                var line = $"{DateTime.UtcNow:O} | V{Version} | {operation} | {message.Replace('\r', ' ').Replace('\n', ' ')}";
                if (error != null)
                {
                    line += $" | {error}";
                }

                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // El registro nunca debe convertir una operación en un fallo visible.
        }
    }
}
