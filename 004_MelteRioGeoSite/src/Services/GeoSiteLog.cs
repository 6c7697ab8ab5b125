/*
 * Appends one-line entries to a log file named by the UTC day. Writes go through a shared lock,
 * and any I/O failure is swallowed so callers are never interrupted.
 */
using System.Text;

namespace MelteRio.GeoSite.Services;

public static class GeoSiteLog
{
    public const string Version = "1.1.0";

    public static string DirectoryPath
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LOG_DIR");
            // The environment override is used only when it is an absolute path; a blank or
            // relative value falls back to the per-user local application data folder.
            if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured)) return configured;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Studio", "GeoSite", "Logs");
        }
    }

    public static void Write(string operation, string message, Exception? error = null)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(DirectoryPath);
                string path = Path.Combine(DirectoryPath, $"GeoSite-{DateTime.UtcNow:yyyy-MM-dd}.log");
                // Line breaks in the message become spaces so that each entry stays on one line,
                // but the appended exception text is not flattened.
                string entry = $"{DateTime.UtcNow:O} | V{Version} | {operation} | {message.Replace('\r', ' ').Replace('\n', ' ')}";
                if (error is not null) entry += $" | {error}";
                File.AppendAllText(path, entry + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never make the calling operation fail.
        }
    }

    private static readonly object Sync = new();
}
