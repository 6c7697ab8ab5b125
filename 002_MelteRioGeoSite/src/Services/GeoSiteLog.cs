/*
 * Appends one-line, timestamped entries to a daily UTC log file. The directory comes from an
 * environment variable override or from LocalApplicationData. Writes are serialized and never
 * throw.
 */
using System;
using System.IO;
using System.Text;

namespace MelteRio.GeoSite.Services;

public static class GeoSiteLog
{
    public const string Version = "1.0.1";
    private static readonly object Sync = new();

    public static string DirectoryPath
    {
        get
        {
            string? overrideDirectory = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LOG_DIR");
            // The override is used only when it is non-blank and fully qualified; relative paths
            // fall back to the default folder.
            if (!string.IsNullOrWhiteSpace(overrideDirectory) && Path.IsPathFullyQualified(overrideDirectory))
                return overrideDirectory;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FENDELOR Architects", "GeoSite", "Logs");
        }
    }

    public static void Write(string operation, string message, Exception? error = null)
    {
        try
        {
            // Serializes writers inside the process so lines from different threads do not
            // interleave.
            lock (Sync)
            {
                Directory.CreateDirectory(DirectoryPath);
                // One file per UTC day, so entries written after UTC midnight go to the next day's
                // file.
                string path = Path.Combine(DirectoryPath, $"GeoSite-{DateTime.UtcNow:yyyy-MM-dd}.log");
                // Carriage returns and newlines in the message become spaces, so the message stays
                // on its own line.
                string line = $"{DateTime.UtcNow:O} | V{Version} | {operation} | {message.Replace('\r', ' ').Replace('\n', ' ')}";
                if (error is not null)
                    line += $" | {error}";

                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // El registro técnico nunca debe bloquear la operación visible del usuario.
        }
    }
}
