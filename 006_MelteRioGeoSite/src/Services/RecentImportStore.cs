/*
 * Keeps the latest import snapshot as JSON on local disk, one file per key, so it can be restored
 * later. Save, Load and Clear all derive the same path from the key, and each does nothing or
 * returns null for a blank key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public sealed record RecentImportSnapshot(
    int Version,
    string SourcePath,
    List<DerroteroDataset> Datasets,
    string SelectedId,
    bool PendingEdits,
    DateTimeOffset SavedAt,
    int SelectedIndex = 0);

public static class RecentImportStore
{
    private static string Folder =>
        Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_RECENT_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Example Design Office", "GeoSite", "RecentImports");

    /// <summary>
    /// The key is hashed with SHA-256 and written as 64 hex characters, so any key gives a
    /// fixed-length, file-safe name.
    /// </summary>
    private static string FilePath(string key) => Path.Combine(Folder,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".json");

    public static void Save(string key, RecentImportSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(key) || snapshot.Datasets.Count == 0) return;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        // 25 MiB cap, the same limit Load checks before reading.
        if (bytes.Length > 25 * 1024 * 1024)
            throw new InvalidOperationException("La lectura supera el tamaño de la caché local.");
        Directory.CreateDirectory(Folder);
        string path = FilePath(key);
        // Writing a unique temp file and then moving it with overwrite replaces the target in one
        // step; the finally block removes the temp file if the write or move failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static RecentImportSnapshot? Load(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string path = FilePath(key);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 25 * 1024 * 1024) return null;
        RecentImportSnapshot? snapshot = JsonSerializer.Deserialize<RecentImportSnapshot>(File.ReadAllBytes(path));
        // A Version other than 1 or an empty dataset list yields null, which matches Save never
        // writing an empty list.
        return snapshot?.Version == 1 && snapshot.Datasets.Count > 0 ? snapshot : null;
    }

    public static void Clear(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        string path = FilePath(key);
        if (File.Exists(path)) File.Delete(path);
    }
}
