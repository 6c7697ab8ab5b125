/*
 * Runs an end-to-end self-test of InstallEngine inside an empty directory. It covers refused
 * inputs, a fresh install of every year, selective reinstall, rollback after an injected failure
 * and after a locked file, a tampered payload, a path-traversal payload, migration of a cloned
 * legacy install, and removal. Every engine built through Engine shares one Maintenance folder
 * under root and the same payload bytes. Checks depend on earlier state and must keep their order:
 * the 2026 snapshot taken before the failed update is reused after the locked removal and the
 * tampered install. Each result is recorded by Check, and the first failure throws, so
 * results.json is written and 0 returned only when every check passes.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
namespace MelteRio.Setup;
internal static class InstallerTests
{
    public static int Run(string directory)
    {
        string root = Path.GetFullPath(directory);
        // A non-empty directory is refused so that leftover files cannot distort the inventories
        // or the escape.txt check.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("Use a new isolated directory");
        Directory.CreateDirectory(root);
        // checks collects anonymous name/ok pairs that are serialized into results.json at the
        // end.
        List<object> checks = []; byte[] payload = InstallerWindow.Payload();
        string folder = Path.Combine(root, "Fresh");
        InstallEngine engine = Engine(folder);
        // Each of these four calls differs from the valid install below in one argument: the flag,
        // the year, a repeated year, or the language code. Each passes only if it throws.
        Must("Acceptance required", () => engine.Install([2025], false, "es", _ => { }));
        Must("Unsupported year refused", () => engine.Install([2024], true, "es", _ => { }));
        Must("Duplicate year refused", () => engine.Install([2025, 2025], true, "es", _ => { }));
        Must("Unsupported language refused", () => engine.Install([2025], true, "xx", _ => { }));
        engine.Install(InstallEngine.Years, true, "es", _ => { });
        foreach (int year in InstallEngine.Years)
        {
            // The property pattern needs all three values at once, so an install without a receipt
            // or at another version fails.
            Check("Fresh install1.0.1 " + year, engine.Inspect(year) is { Installed: true, Version: "1.0.1", HasReceipt: true });
            string product = Path.Combine(folder, year.ToString(), "FENDELOR.GeoSite");
            using JsonDocument active = JsonDocument.Parse(File.ReadAllText(Path.Combine(product, "active-core.json")));
            // A JSON null dll becomes an empty string, which then fails the Contains check instead
            // of throwing here.
            string core = active.RootElement.GetProperty("dll").GetString() ?? "";
            Check("Correct year Core " + year, core.Contains("R" + year + "REL110A"));
            // The Readers executable is looked up beside the active Core dll, in the folder named
            // by the pointer's relative path.
            Check("Readers included " + year, File.Exists(Path.Combine(product, Path.GetDirectoryName(core)!, "Readers", "MelteRio.GeoSite.Reader.exe")));
        }
        string pointer2026 = Path.Combine(folder, "2026", "FENDELOR.GeoSite", "active-core.json");
        string before2026 = File.ReadAllText(pointer2026);
        // Only 2025 is reinstalled here, in another language, so the 2026 pointer text must stay
        // exactly as it was.
        engine.Install([2025], true, "en", _ => { });
        Check("Unselected installation preserved", File.ReadAllText(pointer2026) == before2026);
        using (JsonDocument state = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "2025", "FENDELOR.GeoSite", "installed-setup.json"))))
            Check("Language and update recorded", state.RootElement.GetProperty("installerLanguage").GetString() == "en" && state.RootElement.GetProperty("updatedWithoutUninstall").GetBoolean());
        Dictionary<string, string> snapshot = Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"));
        // The progress callback throws once the reported value reaches 50, which stops the update
        // partway. The snapshot above lets the next check compare the SHA-256 of every 2026 file.
        Must("Interrupted update rolls back", () => engine.Install([2026], true, "en", n => { if (n >= 50) throw new IOException("Injected failure"); }));
        Check("Rollback restores every old product file", Equal(snapshot, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        // On Windows, a handle opened without FileShare.Delete blocks deleting the pointer, so
        // removal fails after it may already have deleted other files.
        using (FileStream locked = new(pointer2026, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Must("Locked file aborts removal safely", () => engine.Uninstall([2026], false));
            Check("Removal rollback restores files already deleted", Equal(snapshot, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        }
        using MemoryStream damaged = new();
        // Copies the payload entry by entry, replacing only 2026/active-core.json with "{}".
        // leaveOpen keeps damaged readable after the archive is disposed.
        using (ZipArchive old = new(new MemoryStream(payload)))
        using (ZipArchive changed = new(damaged, ZipArchiveMode.Create, true))
            foreach (ZipArchiveEntry entry in old.Entries)
                using (Stream n = changed.CreateEntry(entry.FullName).Open())
                    if (entry.FullName == "2026/active-core.json") n.Write(Encoding.UTF8.GetBytes("{}")); else using (Stream o = entry.Open()) o.CopyTo(n);
        // A separate engine on the same folder receives the altered bytes, so any refusal comes
        // from the payload content alone.
        Must("Changed payload refused", () => new InstallEngine(folder, Path.Combine(root, "Maintenance"), damaged.ToArray()).Install([2026], true, "es", _ => { }));
        Check("Changed payload does not alter installation", Equal(snapshot, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        using MemoryStream traversal = new();
        // The crafted archive holds only hashes.json. One key climbs out of the year folder: from
        // root/Bad, "2025/../../escape.txt" resolves to root/escape.txt, the path checked below.
        using (ZipArchive zip = new(traversal, ZipArchiveMode.Create, true))
        using (StreamWriter writer = new(zip.CreateEntry("hashes.json").Open()))
            writer.Write("{\"2025/../../escape.txt\":\"BAD\",\"2025/a\":\"BAD\",\"2025/b\":\"BAD\",\"2025/c\":\"BAD\",\"2025/d\":\"BAD\"}");
        Must("Traversal refused", () => new InstallEngine(Path.Combine(root, "Bad"), Path.Combine(root, "Maintenance"), traversal.ToArray()).Install([2025], true, "es", _ => { }));
        Check("Traversal writes nothing outside", !File.Exists(Path.Combine(root, "escape.txt")));

        string legacyRoot = Path.Combine(root, "Migration"); CopyLegacy(legacyRoot);
        InstallEngine migration = Engine(legacyRoot);
        // The account file lies outside every add-in root and must keep this exact text through
        // migration and removal.
        string account = Path.Combine(root, "Account", "state.json"); Directory.CreateDirectory(Path.GetDirectoryName(account)!); File.WriteAllText(account, "preserve-account-and-license");
        // Mixed.addin holds one foreign AddIn and one GeoSite AddIn that points into the 2027
        // product folder. After migration, each year must have exactly one GeoSite registration,
        // and the foreign entry must survive.
        new XDocument(new XElement("RevitAddIns", new XElement("AddIn", new XAttribute("Type", "Application"), new XElement("AddInId", "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"), new XElement("Assembly", "Foreign.dll")), new XElement("AddIn", new XAttribute("Type", "Application"), new XElement("AddInId", "9B01DDDA-6AC4-4BAE-8AC4-D3B070178327"), new XElement("Assembly", Path.Combine(legacyRoot, "2027", "FENDELOR.GeoSite", "FENDELOR.GeoSite.Loader.Dialogs102.dll")))))
            .Save(Path.Combine(legacyRoot, "2027", "Mixed.addin"));
        Dictionary<int, Dictionary<string, string>> oldCore = [];
        foreach (int year in InstallEngine.Years)
        {
            Check("Legacy current installation detected " + year, migration.Inspect(year) is { Installed: true, Version: "0.7.13", HasReceipt: false });
            // custom-user.txt is written before the inventory is taken, so it is part of oldCore
            // and is later checked for survival.
            string product = Path.Combine(legacyRoot, year.ToString(), "FENDELOR.GeoSite"); File.WriteAllText(Path.Combine(product, "custom-user.txt"), "keep-custom"); oldCore[year] = Inventory(product);
        }
        migration.Install(InstallEngine.Years, true, "es", _ => { });
        foreach (int year in InstallEngine.Years)
        {
            string product = Path.Combine(legacyRoot, year.ToString(), "FENDELOR.GeoSite");
            Check("Legacy upgraded directly " + year, migration.Inspect(year) is { Version: "1.0.1", HasReceipt: true });
            var after = Inventory(product);
            // Only files under Cores are compared. Each must still exist with the same hash; new
            // files after the upgrade are allowed.
            Check("Old Core builds preserved byte-for-byte " + year, oldCore[year].Where(p => p.Key.StartsWith("Cores" + Path.DirectorySeparatorChar)).All(p => after.TryGetValue(p.Key, out string? d) && d == p.Value));
            Check("Custom files preserved " + year, File.ReadAllText(Path.Combine(product, "custom-user.txt")) == "keep-custom");
            Check("Only one GeoSite registration " + year, Directory.EnumerateFiles(Path.Combine(legacyRoot, year.ToString()), "*.addin").Sum(p => XDocument.Load(p).Descendants("AddIn").Count(e => e.Element("AddInId")?.Value.Equals("9B01DDDA-6AC4-4BAE-8AC4-D3B070178327", StringComparison.OrdinalIgnoreCase) == true)) == 1);
            Check("Persistent pointer backup " + year, Directory.EnumerateFiles(Path.Combine(product, "Maintenance", "Backups"), "active-core.json", SearchOption.AllDirectories).Any());
        }
        Check("Mixed registration retained", XDocument.Load(Path.Combine(legacyRoot, "2027", "Mixed.addin")).Descendants("AddInId").Any(e => e.Value == "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"));
        Check("Account and license preserved", File.ReadAllText(account) == "preserve-account-and-license");
        string currentPointer = Path.Combine(legacyRoot, "2026", "FENDELOR.GeoSite", "active-core.json"); string currentText = File.ReadAllText(currentPointer);
        // Raising the recorded version to 9.0.0 turns the next install into a downgrade. The text
        // is restored afterwards so later removals see a valid pointer.
        File.WriteAllText(currentPointer, currentText.Replace("\"1.0.1\"", "\"9.0.0\""));
        Must("Newer installed version cannot be downgraded", () => migration.Install([2026], true, "en", _ => { }));
        Check("Refused downgrade preserves pointer", File.ReadAllText(currentPointer).Contains("9.0.0"));
        File.WriteAllText(currentPointer, currentText);
        migration.Uninstall([2025], false);
        Check("Selected year removed", !migration.Installed(2025));
        Check("Other two years preserved", migration.Installed(2026) && migration.Installed(2027));
        Check("Removal preserves custom data", File.Exists(Path.Combine(legacyRoot, "2025", "FENDELOR.GeoSite", "custom-user.txt")));
        Check("Removal preserves account", File.ReadAllText(account) == "preserve-account-and-license");
        var beforeInvalid = Inventory(Path.Combine(legacyRoot, "2026", "FENDELOR.GeoSite"));
        // 2025 was already removed, so this mixed selection must fail validation before any 2026
        // file is touched.
        Must("All selections verified before removal", () => migration.Uninstall([2026, 2025], false));
        Check("Invalid multi-year removal leaves installed year intact", Equal(beforeInvalid, Inventory(Path.Combine(legacyRoot, "2026", "FENDELOR.GeoSite"))));
        migration.Uninstall([2026, 2027], false);
        Check("Remove remaining installed years", !migration.Installed(2026) && !migration.Installed(2027));
        Check("Foreign registration survives removal", XDocument.Load(Path.Combine(legacyRoot, "2027", "Mixed.addin")).Descendants("AddInId").Any(e => e.Value == "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"));
        // A fresh clone that no engine has installed has no receipt, so this removal exercises the
        // legacy-only path.
        string noReceipt = Path.Combine(root, "LegacyRemoval"); CopyLegacy(noReceipt);
        InstallEngine direct = Engine(noReceipt);
        direct.Uninstall([2025], false);
        Check("Can remove legacy install without receipt", !direct.Installed(2025));
        Check("Direct legacy removal preserves unselected year", direct.Installed(2026));
        // Removes the fresh install from the start, which survived both the failed update and the
        // failed removal.
        engine.Uninstall(InstallEngine.Years, false);
        Check("Fresh installation removable", InstallEngine.Years.All(y => !engine.Installed(y)));
        File.WriteAllText(Path.Combine(root, "results.json"), JsonSerializer.Serialize(new { total = checks.Count, checks, environment = "Isolated install/update/removal and cloned current0.7.13 migrations. Actual installed versions and registry were not changed." }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine(checks.Count + " PASS"); return 0;

        // The pair is recorded before throwing, so a failing check would also be listed, but the
        // throw skips writing results.json.
        void Check(string name, bool ok)
        {
            checks.Add(new { name, ok });
            if (!ok) throw new Exception(name);
        }
        InstallEngine Engine(string addins) => new(addins, Path.Combine(root, "Maintenance"), payload);
        // Any exception type counts as the expected refusal. If the action returns normally,
        // Check(name, false) throws and aborts Run.
        void Must(string name, Action action)
        {
            try { action(); }
            catch { Check(name, true); return; }
            Check(name, false);
        }
    }
    /// <summary>
    /// SHA-256 of the whole file as uppercase hex, used as the content fingerprint in inventories.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// Keys are paths relative to root and values are content hashes. An empty folder yields an
    /// empty map.
    /// </summary>
    private static Dictionary<string, string> Inventory(string root) => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(root, p), Hash);
    /// <summary>
    /// Counts must match and every key must map to the same hash, so an added, missing or changed
    /// file all make it false.
    /// </summary>
    private static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b) => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out string? v) && v == p.Value);
    /// <summary>
    /// Clones the legacy fixture, resolved against the current working directory, into destination.
    /// It then repoints GeoSite registrations at the clone.
    /// </summary>
    internal static void CopyLegacy(string destination)
    {
        string source = Path.GetFullPath("work/release-110/legacy-fixture");
        // Directories are created first so that empty fixture folders are cloned too. File.Copy
        // does not overwrite, so an existing target throws.
        foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(destination, Path.GetRelativePath(source, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target);
        }
        foreach (int year in InstallEngine.Years)
            foreach (string path in Directory.EnumerateFiles(Path.Combine(destination, year.ToString()), "*.addin"))
            {
                XDocument doc = XDocument.Load(path);
                // Only AddIn entries with the GeoSite id are rewritten, matched
                // case-insensitively. Foreign entries in the same file are left untouched.
                foreach (XElement entry in doc.Descendants("AddIn").Where(e => e.Element("AddInId")?.Value.Equals("9B01DDDA-6AC4-4BAE-8AC4-D3B070178327", StringComparison.OrdinalIgnoreCase) == true))
                {
                    // Keeps the assembly file name and replaces its folder. For example, a value
                    // ending in Loader.dll becomes destination/2025/FENDELOR.GeoSite/Loader.dll
                    // for year 2025.
                    XElement? assembly = entry.Element("Assembly"); if (assembly != null) assembly.Value = Path.Combine(destination, year.ToString(), "FENDELOR.GeoSite", Path.GetFileName(assembly.Value));
                }
                doc.Save(path);
            }
    }
}
