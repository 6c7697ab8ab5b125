/*
 * Keeps a default table style in a JSON file, stripping cell text on both save and load. FilePath
 * is worked out anew at each use; Load turns any failure into null, while Save lets errors reach
 * the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services
{
    public static class ConstructionTableDefaults
    {
        private static string FilePath
        {
            get
            {
                // A fully qualified value such as C:\cfg\styles.json yields
                // C:\cfg\styles.json.default.json; relative or blank values fall back to
                // application data.
                var env = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_TABLE_STYLES_FILE");
                if (!string.IsNullOrWhiteSpace(env) && Path.IsPathFullyQualified(env))
                    return env + ".default.json";

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FENDELOR.GeoSite",
                    "table-default-style.json");
            }
        }

        public static ConstructionTableStyle Presentation(ConstructionTableStyle source)
        {
            // Text is cleared on what Copy returns, not on source itself.
            var result = source.Copy();
            foreach (var cell in result.Cells.Values)
                cell.Text = null;
            return result;
        }

        public static ConstructionTableStyle Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;

                // Validate runs before text is stripped; a JSON null yields null.
                var result = JsonSerializer.Deserialize<ConstructionTableStyle>(File.ReadAllText(FilePath));
                result?.Validate();
                return result == null ? null : Presentation(result);
            }
            catch (Exception ex)
            {
                GeoSiteLog.Write("TABLE_DEFAULT_LOAD_ERROR", "No se pudo leer el diseño predeterminado.", ex);
                return null;
            }
        }

        public static void Save(ConstructionTableStyle source)
        {
            var data = Presentation(source);
            data.Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temp = FilePath + ".pending";
            // Writing a side file and then moving it over the target keeps a partial write from
            // replacing the saved default.
            File.WriteAllText(temp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, true);
            // Only colours, alternate rows and sizes are logged.
            GeoSiteLog.Write("TABLE_DEFAULT_SAVED", JsonSerializer.Serialize(new
            {
                data.TitleFill,
                data.HeaderFill,
                data.AlternateRows,
                data.TitleSize,
                data.HeaderSize,
                data.BodySize,
            }));
        }
    }
}
