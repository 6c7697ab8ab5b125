using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using MelteRio.Setup;
using Xunit;

namespace MelteRio.Tests;

public class InstallEngineTests
{
    const string Core = "Cores/MelteRio.GeoSite.Core.B1.dll";

    // A payload in the layout InstallEngine reads: year/... files plus hashes.json with uppercase SHA-256.
    static byte[] Payload(int year, Func<string, string, string>? tamper = null)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["FENDELOR.GeoSite.Loader.dll"] = Encoding.UTF8.GetBytes("loader"),
            [Core] = Encoding.UTF8.GetBytes("core"),
            ["Cores/MelteRio.GeoSite.Core.B1.deps.json"] = Encoding.UTF8.GetBytes("{}"),
            ["Readers/MelteRio.GeoSite.Reader.exe"] = Encoding.UTF8.GetBytes("reader"),
        };
        files["active-core.json"] = JsonSerializer.SerializeToUtf8Bytes(new { contractVersion = 1, version = InstallEngine.Version, dll = Core, sha256 = Convert.ToHexString(SHA256.HashData(files[Core])), assemblyName = "MelteRio.GeoSite.Core.B1" });
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            var hashes = new Dictionary<string, string>();
            foreach (var (name, bytes) in files)
            {
                var key = $"{year}/{name}";
                using (var s = zip.CreateEntry(key).Open()) s.Write(bytes);
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                hashes[key] = tamper?.Invoke(key, hash) ?? hash;
            }
            using var m = zip.CreateEntry("hashes.json").Open();
            JsonSerializer.Serialize(m, hashes);
        }
        return ms.ToArray();
    }

    [Fact]
    public void InstallsYearPayloadAndUninstallRemovesOnlyOwnedFiles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var engine = new InstallEngine(Path.Combine(dir, "Addins"), Path.Combine(dir, "Maintenance"), Payload(2026));
        var progress = new List<int>();

        engine.Install(new[] { 2026 }, true, "es", progress.Add, production: false);

        var root = Path.Combine(dir, "Addins", "2026", "FENDELOR.GeoSite");
        Assert.Equal("core", File.ReadAllText(Path.Combine(root, "Cores", "MelteRio.GeoSite.Core.B1.dll")));
        Assert.Equal(100, progress[^1]);
        var addin = XDocument.Load(Path.Combine(dir, "Addins", "2026", "FENDELOR.GeoSite.addin"));
        Assert.Equal("MelteRio.GeoSite.Loader.App", addin.Descendants("FullClassName").Single().Value);
        var state = engine.Inspect(2026);
        Assert.True(state.Installed && state.HasReceipt);
        Assert.Equal("1.1.0", state.Version);

        File.WriteAllText(Path.Combine(root, "user-notes.txt"), "mine");
        engine.Uninstall(new[] { 2026 }, production: false);

        Assert.False(engine.Installed(2026));
        Assert.Equal(new[] { "user-notes.txt" }, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Fact]
    public void TamperedPayloadFileIsRefusedBeforeAnythingIsWritten()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var engine = new InstallEngine(Path.Combine(dir, "Addins"), Path.Combine(dir, "Maintenance"), Payload(2026, (key, hash) => key.EndsWith(".dll") ? new string('0', 64) : hash));

        var error = Assert.Throws<IOException>(() => engine.Install(new[] { 2026 }, true, "en", _ => { }, production: false));

        Assert.Equal("Payload hash mismatch", error.Message);
        Assert.False(Directory.Exists(Path.Combine(dir, "Addins", "2026")));
    }
}
