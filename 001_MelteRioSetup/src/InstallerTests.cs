/*
 * Runs an end-to-end check of the install engine inside a new directory, recording each named
 * check and stopping at the first one that fails. It installs every supported year into a "Fresh"
 * folder, then probes refused arguments, a partial update, an injected failure, a locked file, an
 * altered payload and a hash list whose path climbs out of the target. It then repeats upgrade,
 * downgrade refusal and removal against copies of a legacy fixture. Folders are compared through
 * inventories of relative path to SHA-256 hash, and a results.json is written only when every
 * check has passed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace MelteRio.Setup;

internal static class InstallerTests
{
    /// <summary>
    /// Checks share state and run in order: the fresh installation stays in place through the
    /// update, rollback, lock and payload checks and is only removed at the end, so reordering
    /// steps changes what each check sees.
    /// </summary>
    public static int Run(string directory)
    {
        var root = Path.GetFullPath(directory);
        // A non-empty directory is refused before anything is written, so leftovers from an
        // earlier run cannot make inventory or Installed checks pass or fail by accident.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new IOException("Use a new isolated directory");
        Directory.CreateDirectory(root);
        var checks = new List<object>();
        var payload = InstallerWindow.Payload();
        var folder = Path.Combine(root, "Fresh");
        var engine = new InstallEngine(folder, Path.Combine(root, "Maintenance"), payload);
        // Pass records the check before throwing, so a failure ends Run with the check's name as
        // the message. Fail inverts it: the action passes only if it throws, and a normal return
        // is recorded as a failed check.
        void Pass(string name, bool ok) { checks.Add(new { name, passed = ok }); if (!ok) throw new Exception(name); }
        void Fail(string name, Action action) { try { action(); } catch { Pass(name, true); return; } Pass(name, false); }

        // Each refusal probe changes one argument of an otherwise valid call: acceptance false,
        // the year 2024, 2025 listed twice, and the language "xx".
        Fail("Acceptance required", () => engine.Install([2025], false, "es", _ => { }, false, null));
        Fail("Unsupported year refused", () => engine.Install([2024], true, "es", _ => { }, false, null));
        Fail("Duplicate year refused", () => engine.Install([2025, 2025], true, "es", _ => { }, false, null));
        Fail("Unsupported language refused", () => engine.Install([2025], true, "xx", _ => { }, false, null));
        engine.Install(InstallEngine.Years, true, "es", _ => { }, false, null);
        foreach (var year in InstallEngine.Years)
        {
            var inst = engine.Inspect(year);
            Pass($"Fresh install1.1.0 {year}", inst?.Installed is true && inst.Version == "1.1.0" && inst.HasReceipt);
            var release = Path.Combine(folder, year.ToString(), "FENDELOR.GeoSite");
            // The pointer's "dll" path must carry the year and version, e.g. "R2026V110" for 2026,
            // and a Readers folder with the reader executable must sit beside that Core.
            using var pointerDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(release, "active-core.json")));
            var coreRelative = pointerDocument.RootElement.GetProperty("dll").GetString()!;
            Pass($"Correct year Core {year}", coreRelative.Contains("R" + year + "V110"));
            Pass($"Readers included {year}", File.Exists(Path.Combine(release, Path.GetDirectoryName(coreRelative)!, "Readers", "MelteRio.GeoSite.Reader.exe")));
        }
        // The 2026 pointer text is captured before reinstalling only 2025 in English, so an
        // install limited to one year must leave the other years' pointers untouched.
        var singlePointer = Path.Combine(folder, "2026", "FENDELOR.GeoSite", "active-core.json");
        var before = File.ReadAllText(singlePointer);
        engine.Install([2025], true, "en", _ => { }, false, null);
        Pass("Unselected installation preserved", File.ReadAllText(singlePointer) == before);
        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "2025", "FENDELOR.GeoSite", "installed-setup.json"))))
            Pass("Language and update recorded", manifest.RootElement.GetProperty("installerLanguage").GetString() == "en" && manifest.RootElement.GetProperty("updatedWithoutUninstall").GetBoolean());
        // This 2026 baseline is reused by the rollback, locked-removal and altered-payload checks,
        // each of which needs the exact same file set and hashes afterwards.
        var fixedInventory = Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"));
        // The progress callback throws once its value reaches 50, so the update fails partway and
        // the 2026 folder must come back to the baseline.
        Fail("Interrupted update rolls back", () => engine.Install([2026], true, "en", n => { if (n >= 50) throw new IOException("Injected failure"); }, false, null));
        Pass("Rollback restores every old product file", Equal(fixedInventory, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        // While this handle is open, other handles may only read the pointer, so a removal that
        // must delete it fails; files deleted before that point must be restored.
        using (new FileStream(singlePointer, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Fail("Locked file aborts removal safely", () => engine.Uninstall([2026], false));
            Pass("Removal rollback restores files already deleted", Equal(fixedInventory, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        }
        // The payload is rebuilt entry by entry with the same names, and only
        // 2026/active-core.json becomes "{}". The archive is disposed before ToArray so its
        // directory is written, and leaveOpen keeps the stream usable.
        using (var damaged = new MemoryStream())
        {
            using (var source = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
            using (var destinationZip = new ZipArchive(damaged, ZipArchiveMode.Create, true))
                foreach (var entry in source.Entries)
                {
                    using var output = destinationZip.CreateEntry(entry.FullName).Open();
                    if (entry.FullName == "2026/active-core.json") output.Write("{}"u8);
                    else using (var input = entry.Open()) input.CopyTo(output);
                }
            Fail("Changed payload refused", () => new InstallEngine(folder, Path.Combine(root, "Maintenance"), damaged.ToArray()).Install([2026], true, "es", _ => { }, false, null));
            Pass("Changed payload does not alter installation", Equal(fixedInventory, Inventory(Path.Combine(folder, "2026", "FENDELOR.GeoSite"))));
        }
        // The only entry is hashes.json, with keys such as "2025/../../escape.txt"; resolved under
        // root/Bad this reaches root/escape.txt, so the install must throw and that file must not
        // exist.
        using (var traversal = new MemoryStream())
        {
            using (var evil = new ZipArchive(traversal, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(evil.CreateEntry("hashes.json").Open()))
                writer.Write("{\"2025/../../escape.txt\":\"BAD\",\"2025/a\":\"BAD\",\"2025/b\":\"BAD\",\"2025/c\":\"BAD\",\"2025/d\":\"BAD\"}");
            Fail("Traversal refused", () => new InstallEngine(Path.Combine(root, "Bad"), Path.Combine(root, "Maintenance"), traversal.ToArray()).Install([2025], true, "es", _ => { }, false, null));
            Pass("Traversal writes nothing outside", !File.Exists(Path.Combine(root, "escape.txt")));
        }

        var migration = Path.Combine(root, "Migration");
        CopyLegacy(migration);
        var migrationEngine = new InstallEngine(migration, Path.Combine(root, "Maintenance"), payload);
        var account = Path.Combine(root, "Account", "state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(account)!);
        File.WriteAllText(account, "preserve-account-and-license");
        // Mixed.addin holds a foreign registration next to one using the same AddInId that
        // CopyLegacy rewrites, so the upgrade must leave a single product registration while
        // keeping the foreign one.
        var mixedOwner = new XDocument(new XElement("RevitAddIns", new XElement("AddIn", new XAttribute("Type", "Application"), new XElement("AddInId", "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"), new XElement("Assembly", "Foreign.dll")), new XElement("AddIn", new XAttribute("Type", "Application"), new XElement("AddInId", "9B01DDDA-6AC4-4BAE-8AC4-D3B070178327"), new XElement("Assembly", Path.Combine(migration, "2027", "FENDELOR.GeoSite", "FENDELOR.GeoSite.Loader.Dialogs102.dll"))))); mixedOwner.Save(Path.Combine(migration, "2027", "Mixed.addin"));
        var preLegacy = new Dictionary<int, Dictionary<string, string>>();
        foreach (var year in InstallEngine.Years)
        {
            var inst = migrationEngine.Inspect(year);
            // Before upgrading, each cloned year must be detected as version 0.7.13 without a
            // receipt; a custom file is then added and the folder inventoried.
            Pass("Legacy current installation detected " + year, inst?.Installed is true && inst.Version == "0.7.13" && !inst.HasReceipt);
            var release = Path.Combine(migration, year.ToString(), "FENDELOR.GeoSite");
            File.WriteAllText(Path.Combine(release, "custom-user.txt"), "keep-custom");
            preLegacy[year] = Inventory(release);
        }
        migrationEngine.Install(InstallEngine.Years, true, "es", _ => { }, false, null);
        foreach (var year in InstallEngine.Years)
        {
            var release = Path.Combine(migration, year.ToString(), "FENDELOR.GeoSite");
            var inst = migrationEngine.Inspect(year);
            Pass("Legacy upgraded directly " + year, inst?.Version == "1.1.0" && inst.HasReceipt);
            var after = Inventory(release);
            // Only files under Cores are compared, by relative key such as "Cores" plus the
            // separator; each must still exist with its old hash, while new files may appear.
            Pass("Old Core builds preserved byte-for-byte " + year, preLegacy[year].Where(p => p.Key.StartsWith("Cores" + Path.DirectorySeparatorChar)).All(p => after.TryGetValue(p.Key, out var hash) && hash == p.Value));
            Pass("Custom files preserved " + year, File.ReadAllText(Path.Combine(release, "custom-user.txt")) == "keep-custom");
            // Product registrations are counted across every .addin file directly in the year
            // folder, and exactly one must remain.
            Pass("Only one GeoSite registration " + year, Directory.EnumerateFiles(Path.Combine(migration, year.ToString()), "*.addin").Sum(p => XDocument.Load(p).Descendants("AddIn").Count(e => e.Element("AddInId")?.Value.Equals("9B01DDDA-6AC4-4BAE-8AC4-D3B070178327", StringComparison.OrdinalIgnoreCase) == true)) == 1);
            // At least one active-core.json copy must exist anywhere below Maintenance/Backups of
            // the release folder.
            Pass("Persistent pointer backup " + year, Directory.EnumerateFiles(Path.Combine(release, "Maintenance", "Backups"), "active-core.json", SearchOption.AllDirectories).Any());
        }
        Pass("Mixed registration retained", XDocument.Load(Path.Combine(migration, "2027", "Mixed.addin")).Descendants("AddInId").Any(e => e.Value == "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"));
        Pass("Account and license preserved", File.ReadAllText(account) == "preserve-account-and-license");
        var migrationPointer = Path.Combine(migration, "2026", "FENDELOR.GeoSite", "active-core.json");
        var original = File.ReadAllText(migrationPointer);
        // The pointer is edited to claim 9.0.0 so Install must refuse the 1.1.0 payload and leave
        // the edit in place; the original text is then written back so later removals see 1.1.0.
        File.WriteAllText(migrationPointer, original.Replace("\"1.1.0\"", "\"9.0.0\""));
        Fail("Newer installed version cannot be downgraded", () => migrationEngine.Install([2026], true, "en", _ => { }, false, null));
        Pass("Refused downgrade preserves pointer", File.ReadAllText(migrationPointer).Contains("9.0.0"));
        File.WriteAllText(migrationPointer, original);
        migrationEngine.Uninstall([2025], false);
        Pass("Selected year removed", !migrationEngine.Installed(2025));
        Pass("Other two years preserved", migrationEngine.Installed(2026) && migrationEngine.Installed(2027));
        Pass("Removal preserves custom data", File.Exists(Path.Combine(migration, "2025", "FENDELOR.GeoSite", "custom-user.txt")));
        Pass("Removal preserves account", File.ReadAllText(account) == "preserve-account-and-license");
        var pre26 = Inventory(Path.Combine(migration, "2026", "FENDELOR.GeoSite"));
        // The list names 2025, already removed, so the whole call must fail before touching 2026.
        Fail("All selections verified before removal", () => migrationEngine.Uninstall([2026, 2025], false));
        Pass("Invalid multi-year removal leaves installed year intact", Equal(pre26, Inventory(Path.Combine(migration, "2026", "FENDELOR.GeoSite"))));
        migrationEngine.Uninstall([2026, 2027], false);
        Pass("Remove remaining installed years", !migrationEngine.Installed(2026) && !migrationEngine.Installed(2027));
        Pass("Foreign registration survives removal", XDocument.Load(Path.Combine(migration, "2027", "Mixed.addin")).Descendants("AddInId").Any(e => e.Value == "174BD373-BC3D-49CA-8B0E-7D2FC3AE658F"));
        var legacyRemoval = Path.Combine(root, "LegacyRemoval");
        // A second fixture copy is removed without upgrading first, showing that a legacy year
        // without a receipt can be removed directly.
        CopyLegacy(legacyRemoval);
        var directLegacy = new InstallEngine(legacyRemoval, Path.Combine(root, "Maintenance"), payload);
        directLegacy.Uninstall([2025], false);
        Pass("Can remove legacy install without receipt", !directLegacy.Installed(2025));
        Pass("Direct legacy removal preserves unselected year", directLegacy.Installed(2026));
        engine.Uninstall(InstallEngine.Years, false);
        Pass("Fresh installation removable", !InstallEngine.Years.Any(engine.Installed));

        // Reaching this point means every recorded check passed, so passed equals the number of
        // checks.
        var result = new { passed = checks.Count, checks, scope = "Isolated install/update/removal and cloned current0.7.13 migrations. Actual installed versions and registry were not changed." };
        File.WriteAllText(Path.Combine(root, "results.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine(checks.Count + " PASS");
        return 0;
    }
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// Keys are paths relative to root and values uppercase hex SHA-256 of full contents, so any
    /// added, missing or changed file makes two inventories differ.
    /// </summary>
    private static Dictionary<string, string> Inventory(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(root, p), Hash);
    /// <summary>
    /// Keys are unique, so equal counts plus every key of a found in b with the same hash means
    /// both hold the same files.
    /// </summary>
    private static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var hash) && hash == p.Value);
    internal static void CopyLegacy(string destination)
    {
        // The fixture path resolves against the current working directory, so Run must start where
        // work/release-110/legacy-fixture exists.
        var source = Path.GetFullPath("work/release-110/legacy-fixture");
        foreach (var d in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, d)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Copy without overwrite throws if the target exists, so each destination must be
            // new.
            File.Copy(file, target);
        }
        // Every year folder must exist in the copy, otherwise enumerating its .addin files throws.
        foreach (var year in InstallEngine.Years)
            foreach (var addin in Directory.EnumerateFiles(Path.Combine(destination, year.ToString()), "*.addin"))
            {
                var document = XDocument.Load(addin);
                foreach (var owner in document.Descendants("AddIn").Where(e => e.Element("AddInId")?.Value.Equals("9B01DDDA-6AC4-4BAE-8AC4-D3B070178327", StringComparison.OrdinalIgnoreCase) == true))
                {
                    var assembly = owner.Element("Assembly");
                    if (assembly is not null)
                        assembly.Value = Path.Combine(destination, year.ToString(), "FENDELOR.GeoSite", Path.GetFileName(assembly.Value));
                }
                document.Save(addin);
            }
    }
}
