/*
 * Runs the installer engine against temporary add-in and maintenance folders, using the payload
 * zip embedded in the setup assembly. The first test installs every supported year and checks what
 * it wrote. It then updates one year in place and uninstalls it, checking that only files owned by
 * the receipt are removed. The second test rewrites one hash in the payload's hashes.json, and the
 * install must fail before any year folder is created.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using MelteRio.Setup;
using Xunit;

namespace MelteRio.Tests;

public class InstallEngineTests
{
    // The payload the build embeds in the installer; InstallerWindow.Payload() hands back these bytes (the window needs WPF).
    static byte[] Payload()
    {
        using var stream = typeof(InstallEngine).Assembly.GetManifestResourceStream("payload.zip")!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    [Fact]
    public void InstallsTheBuiltAddInPerYearUpdatesItAndUninstallRemovesOnlyOwnedFiles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var engine = new InstallEngine(Path.Combine(dir, "Addins"), Path.Combine(dir, "Maintenance"), Payload());
        var progress = new List<int>();

        engine.Install(InstallEngine.Years, true, "es", progress.Add, production: false);

        // Progress reports end at 100 once all years are installed.
        Assert.Equal(100, progress[^1]);
        foreach (var year in InstallEngine.Years)
        {
            var root = Path.Combine(dir, "Addins", year.ToString(), "FENDELOR.GeoSite");
            var state = engine.Inspect(year);
            Assert.True(state.Installed && state.HasReceipt);
            Assert.Equal("1.1.0", state.Version);
            using var pointer = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "active-core.json")));
            var core = Path.Combine(root, pointer.RootElement.GetProperty("dll").GetString()!);
            Assert.Contains($"R{year}V110", core);
            // Convert.ToHexString gives uppercase hex, so the pointer's sha256 must be uppercase
            // to match the hash of the core file it names.
            Assert.Equal(pointer.RootElement.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(core))));
            Assert.Equal(pointer.RootElement.GetProperty("assemblyName").GetString(), AssemblyName.GetAssemblyName(core).Name);
            // The reader executable has to sit in a Readers folder beside the core.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(core)!, "Readers", "MelteRio.GeoSite.Reader.exe")));
            var addin = XDocument.Load(Path.Combine(dir, "Addins", year.ToString(), "FENDELOR.GeoSite.addin"));
            Assert.Equal("MelteRio.GeoSite.Loader.App", addin.Descendants("FullClassName").Single().Value);
            // The .addin manifest names the loader class and an assembly path, and that assembly's
            // name must be the loader's.
            Assert.Equal("FENDELOR.GeoSite.Loader", AssemblyName.GetAssemblyName(addin.Descendants("Assembly").Single().Value).Name);
        }

        var root2026 = Path.Combine(dir, "Addins", "2026", "FENDELOR.GeoSite");
        File.WriteAllText(Path.Combine(root2026, "user-notes.txt"), "mine");
        // Installing again over 2026 with another language updates it in place. The receipt
        // records both the update without an uninstall and the new installer language.
        engine.Install([2026], true, "en", _ => { }, production: false);
        using (var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(root2026, "installed-setup.json"))))
        {
            Assert.True(receipt.RootElement.GetProperty("updatedWithoutUninstall").GetBoolean());
            Assert.Equal("en", receipt.RootElement.GetProperty("installerLanguage").GetString());
        }

        engine.Uninstall([2026], production: false);

        // Uninstalling 2026 leaves 2025 and 2027 installed, and the 2026 manifest is deleted.
        Assert.False(engine.Installed(2026));
        Assert.True(engine.Installed(2025) && engine.Installed(2027));
        Assert.False(File.Exists(Path.Combine(dir, "Addins", "2026", "FENDELOR.GeoSite.addin")));
        // What stays is the user's file and the update's backups, which the receipt never owned.
        Assert.Equal(["user-notes.txt"], Directory.GetFiles(root2026, "*", SearchOption.AllDirectories)
            .Where(p => !Path.GetRelativePath(root2026, p).StartsWith("Maintenance")).Select(Path.GetFileName));
    }

    [Fact]
    public void TamperedPayloadFileIsRefusedBeforeAnythingIsWritten()
    {
        using var tampered = new MemoryStream();
        // Every entry is copied unchanged apart from hashes.json. The target archive leaves its
        // stream open, so it can be read after the using block ends.
        using (var source = new ZipArchive(new MemoryStream(Payload())))
        using (var target = new ZipArchive(tampered, ZipArchiveMode.Create, true))
            foreach (var entry in source.Entries)
            {
                using var input = entry.Open();
                using var output = target.CreateEntry(entry.FullName).Open();
                if (entry.FullName != "hashes.json") { input.CopyTo(output); continue; }
                var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(input)!;
                // 64 zeros is a SHA-256-length hex string that will not match the real loader
                // file.
                hashes["2026/FENDELOR.GeoSite.Loader.dll"] = new string('0', 64);
                JsonSerializer.Serialize(output, hashes);
            }
        // The archive is disposed before tampered.ToArray(), and that order is needed because the
        // zip's central directory is only written on dispose.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var engine = new InstallEngine(Path.Combine(dir, "Addins"), Path.Combine(dir, "Maintenance"), tampered.ToArray());

        var error = Assert.Throws<IOException>(() => engine.Install([2026], true, "en", _ => { }, production: false));

        Assert.Equal("Payload hash mismatch", error.Message);
        // No 2026 folder exists afterwards, so the hash check ran before anything was written.
        Assert.False(Directory.Exists(Path.Combine(dir, "Addins", "2026")));
    }
}
