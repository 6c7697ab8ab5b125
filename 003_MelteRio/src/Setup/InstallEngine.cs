/*
 * Installs a versioned add-in for one or more supported host years from an in-memory zip payload,
 * applying all changes or none. Install checks the request, takes locks through Lease, and then
 * handles each year in turn. For each year it reads the current state, collects files already
 * owned via KnownFiles, checks every payload entry against the hashes.json manifest, and rewrites
 * the registration XML manifests. It also queues backups and a receipt, and everything goes into
 * one plan keyed by absolute path. Commit writes that plan and the per-user uninstall registry
 * entry, and if any step throws it restores the earlier file contents and registry values.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32;

namespace MelteRio.Setup;

internal sealed class InstallEngine
{
    /// <summary>
    /// AddinId is compared as a parsed Guid in Own, so letter case in manifests does not matter
    /// there, but the fallback text search in Registrations matches only this hyphenated form.
    /// </summary>
    public const string Version = "1.0.1", AddinId = "9B01DDDA-6AC4-4BAE-8AC4-D3B070178327";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FENDELOR.GeoSite";
    /// <summary>
    /// Only these years pass ValidateYears and Detected.
    /// </summary>
    public static readonly int[] Years = [2025, 2026, 2027];
    private readonly string addins, maintenance;
    private readonly byte[] payload;
    private readonly string? licenseConfigPath;

    public InstallEngine(string addins, string maintenance, byte[] payload, string? licenseConfigPath = null)
    {
        // Both folders are turned into full paths once, so every later Safe call compares against
        // the same normalized roots.
        this.addins = Path.GetFullPath(addins); this.maintenance = Path.GetFullPath(maintenance); this.payload = payload;
        this.licenseConfigPath = licenseConfigPath;
        // A bare drive root is refused for either folder, because later steps create, overwrite
        // and delete files beneath them.
        if (this.addins == Path.GetPathRoot(this.addins) || this.maintenance == Path.GetPathRoot(this.maintenance))
            throw new IOException("Unsafe installation root");
    }

    /// <summary>
    /// Returns false for an unsupported year without touching the disk. Otherwise it tries the
    /// default Program Files location first, then falls back to the InstallLocation value in the
    /// 64-bit registry view.
    /// </summary>
    public static bool Detected(int year)
    {
        if (!Years.Contains(year)) return false;
        if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year, "Revit.exe"))) return true;
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Autodesk\Revit\" + year);
        return key?.GetValue("InstallLocation") is string path && File.Exists(Path.Combine(path, "Revit.exe"));
    }

    /// <summary>
    /// Reports the year as installed if any one of three exists: the receipt, an owned registration
    /// entry, or the core pointer. A malformed pointer leaves the version null instead of failing
    /// the inspection.
    /// </summary>
    public InstallationState Inspect(int year)
    {
        ValidateYears([year]);
        string root = Root(year); string receipt = Safe(root, "installed-setup.json"), pointer = Safe(root, "active-core.json");
        string? pointerVersion = null;
        if (File.Exists(pointer)) try { using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(pointer)); pointerVersion = doc.RootElement.GetProperty("version").GetString(); } catch (JsonException) { } catch (KeyNotFoundException) { }
        bool installed = File.Exists(receipt), loader = Registrations(year).Any(d => OwnEntries(d.Xml).Any());
        return new(installed || loader || File.Exists(pointer), pointerVersion, installed);
    }

    public bool Installed(int year) => Inspect(year).Installed;
    /// <summary>
    /// For example, year 2026 resolves to the FENDELOR.GeoSite folder under the add-ins folder's
    /// 2026 subfolder.
    /// </summary>
    private string Root(int year) => Safe(addins, year + "/FENDELOR.GeoSite");
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static void ValidateYears(int[] years)
    {
        // For example, [] fails, [2025, 2025] fails the distinct count, and [2024] fails
        // membership.
        if (years.Length == 0 || years.Distinct().Count() != years.Length || years.Any(y => !Years.Contains(y)))
            throw new InvalidOperationException("Invalid version selection");
    }
    private static bool Own(XElement element) => Guid.TryParse(element.Element("AddInId")?.Value, out Guid id) && id == Guid.Parse(AddinId);
    private static IEnumerable<XElement> OwnEntries(XDocument xml) => xml.Descendants("AddIn").Where(Own);

    /// <summary>
    /// Resolves a relative path under root and refuses anything that normalizes outside it. For
    /// example, root C:\A with "x/../../B" becomes C:\B, which lacks the C:\A\ prefix and throws.
    /// An empty or "." relative path resolves to root itself, which also fails the prefix test.
    /// </summary>
    private string Safe(string root, string relative)
    {
        if (Path.IsPathRooted(relative)) throw new IOException("Absolute product path");
        string path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Path outside product folder");
        // Walks from the target up through every existing ancestor, including root and the drive,
        // refusing any component that is a reparse point.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Symbolic links are not installation targets");
        return path;
    }

    /// <summary>
    /// Gathers the top-level *.addin files in the year folder that either hold an owned entry or
    /// carry the canonical file name.
    /// </summary>
    private List<(string Path, XDocument Xml)> Registrations(int year)
    {
        string folder = Safe(addins, year.ToString()); var docs = new List<(string, XDocument)>();
        if (!Directory.Exists(folder)) return docs;
        foreach (string file in Directory.EnumerateFiles(folder, "*.addin"))
        {
            string text = File.ReadAllText(file);
            try
            {
                XDocument xml = XDocument.Parse(text);
                bool owned = OwnEntries(xml).Any() || Path.GetFileName(file).Equals("FENDELOR.GeoSite.addin", StringComparison.OrdinalIgnoreCase);
                if (owned) { Safe(folder, Path.GetFileName(file)); docs.Add((file, xml)); }
            }
            catch (System.Xml.XmlException)
            {
                // An unparseable unrelated manifest is skipped. One that mentions the id or has
                // the canonical name aborts the whole operation before anything is written.
                if (text.Contains(AddinId, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).Equals("FENDELOR.GeoSite.addin", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("GeoSite registration is damaged; no files changed");
            }
        }
        return docs;
    }

    private Dictionary<string, string> Hashes(ZipArchive zip)
    {
        using Stream manifest = (zip.GetEntry("hashes.json") ?? throw new IOException("Payload manifest missing")).Open();
        // The manifest maps year-prefixed, forward-slash entry names to SHA-256 hashes. Digest
        // produces uppercase hex and the checks use plain string equality, so the manifest values
        // must be uppercase.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(manifest) ?? throw new IOException("Invalid payload manifest");
    }
    /// <summary>
    /// Builds the set of absolute paths the current install owns, which Install carries into the
    /// new receipt. It requires either a receipt or an owned registration and otherwise refuses.
    /// </summary>
    private HashSet<string> KnownFiles(int year, Dictionary<string, string> hashes)
    {
        string root = Root(year); var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string receipt = Safe(root, "installed-setup.json");
        if (File.Exists(receipt))
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(receipt));
            if (doc.RootElement.GetProperty("year").GetInt32() != year) throw new IOException("Receipt year mismatch");
            foreach (JsonElement f in doc.RootElement.GetProperty("files").EnumerateArray()) files.Add(Safe(root, f.GetString()!));
        }
        else if (!Registrations(year).Any(d => OwnEntries(d.Xml).Any())) throw new IOException("No verified GeoSite registration; no files removed");
        string pointerPath = Safe(root, "active-core.json");
        if (File.Exists(pointerPath))
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(pointerPath));
            string dll = doc.RootElement.GetProperty("dll").GetString()!; string dllPath = Safe(root, dll);
            // The pointer's dll must sit under Cores. Safe alone would accept any path inside
            // root.
            if (!dll.StartsWith("Cores/", StringComparison.OrdinalIgnoreCase) && !dll.StartsWith("Cores\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Core is outside managed folder");
            if (File.Exists(dllPath))
            {
                // The referenced core must have the expected name prefix and match the pointer's
                // hash before any file is claimed as owned.
                if (!Path.GetFileName(dllPath).StartsWith("MelteRio.GeoSite.Core.B", StringComparison.Ordinal) || Digest(File.ReadAllBytes(dllPath)) != doc.RootElement.GetProperty("sha256").GetString()) throw new IOException("Installed Core cannot be verified; no files removed");
                string dir = Path.GetDirectoryName(dllPath)!; string stem = Path.GetFileNameWithoutExtension(dllPath); files.Add(dllPath);
                // Payload core files are keyed as year/Cores/<folder>/<name>. Only the part after
                // the third segment is matched against the installed core's folder.
                foreach (string payloadPath in hashes.Keys.Where(n => n.StartsWith(year + "/Cores/", StringComparison.Ordinal)))
                {
                    string[] parts = payloadPath.Split('/'); if (parts.Length < 4) continue;
                    // Renames payload core companions to the installed stem. For example, with an
                    // installed stem of MelteRio.GeoSite.Core.B12, the payload name
                    // MelteRio.GeoSite.Core.B13.pdb becomes MelteRio.GeoSite.Core.B12.pdb, since
                    // the cut starts at the first dot after the 23-character prefix.
                    string name = string.Join('/', parts.Skip(3)); if (name.StartsWith("MelteRio.GeoSite.Core.B", StringComparison.Ordinal)) name = stem + name[name.IndexOf('.', "MelteRio.GeoSite.Core.B".Length)..];
                    string path = Safe(dir, name); if (File.Exists(path)) files.Add(path);
                }
            }
            files.Add(pointerPath);
        }
        foreach ((string path, XDocument xml) in Registrations(year))
            foreach (XElement owned in OwnEntries(xml))
            {
                string? asm = owned.Element("Assembly")?.Value;
                if (!string.IsNullOrEmpty(asm))
                {
                    string full = Path.GetFullPath(Path.IsPathRooted(asm) ? asm : Path.Combine(Path.GetDirectoryName(path)!, asm));
                    // Only loader-named assemblies that an owned entry references, that lie inside
                    // root, and that exist on disk are claimed.
                    if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("FENDELOR.GeoSite.Loader", StringComparison.OrdinalIgnoreCase) && File.Exists(full)) files.Add(Safe(root, Path.GetRelativePath(root, full)));
                }
            }
        if (File.Exists(Safe(root, "FENDELOR.GeoSite.Loader.dll"))) files.Add(Safe(root, "FENDELOR.GeoSite.Loader.dll"));
        return files;
    }

    /// <summary>
    /// Takes an exclusive global lock file in the add-ins folder. In production it also takes a
    /// session lock in each year root that already exists. Disposing the result releases every
    /// stream, and a partial failure closes whatever was already opened.
    /// </summary>
    private IDisposable Lease(int[] years, bool production)
    {
        if (production) CheckClosed();
        Directory.CreateDirectory(addins); var streams = new List<FileStream>();
        try
        {
            streams.Add(new(Safe(addins, ".FENDELOR.GeoSite.setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            if (production) foreach (int y in years) { string root = Root(y); if (Directory.Exists(root)) streams.Add(new(Safe(root, "active-session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            return new ActionLease(() => { foreach (FileStream s in streams) s.Dispose(); });
        }
        catch { foreach (FileStream s in streams) s.Dispose(); throw; }
    }

    private static void CheckClosed()
    {
        // Any running process with this name blocks maintenance.
        if (System.Diagnostics.Process.GetProcessesByName("Revit").Length != 0) throw new InvalidOperationException("Close Revit before maintenance");
    }

    /// <summary>
    /// All reading, hashing and XML work happens before Commit, so a validation failure leaves the
    /// disk untouched.
    /// </summary>
    public void Install(int[] years, bool accepted, string language, Action<int> progress, bool production = true, string? executable = null)
    {
        ValidateYears(years);
        if (!accepted) throw new InvalidOperationException("Terms must be accepted");
        if (language is not ("es" or "en")) throw new InvalidOperationException("Invalid installer language");
        using IDisposable lease = Lease(years, production);
        using var source = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read);
        Dictionary<string, string> hashes = Hashes(source);
        var plan = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A millisecond timestamp plus eight hex characters, so backup folders from close runs do
        // not collide.
        string transaction = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
        // Backups go under the year root at Maintenance/Backups/<transaction>/ and are written by
        // Commit like any other plan entry.
        void Backup(string root2, string name, byte[] bytes) => plan[Safe(root2, "Maintenance/Backups/" + transaction + "/" + name)] = bytes;
        foreach (int year in years)
        {
            string root = Root(year); InstallationState old = Inspect(year);
            // Refuses a downgrade. A missing or unparseable old version skips this check.
            if (System.Version.TryParse(old.Version, out System.Version? previous) && previous > new System.Version(Version)) throw new InvalidOperationException("A newer GeoSite version is installed; downgrade refused");
            // knownOld also receives every new target, so the receipt lists old and new files
            // together.
            HashSet<string> knownOld = old.Installed ? KnownFiles(year, hashes) : new(StringComparer.OrdinalIgnoreCase);
            // A year needs at least five payload entries.
            var entries = hashes.Where(p => p.Key.StartsWith(year + "/", StringComparison.Ordinal)).ToArray(); if (entries.Length < 5) throw new IOException("Missing year payload");
            foreach (KeyValuePair<string, string> entry in entries)
            {
                // Strips the year prefix, so "2026/Cores/a.dll" becomes "Cores/a.dll". Because the
                // plan ignores case, two keys that differ only in case count as duplicates.
                string target = Safe(root, entry.Key[(year.ToString().Length + 1)..]); if (plan.ContainsKey(target)) throw new IOException("Duplicate payload target");
                using Stream src = source.GetEntry(entry.Key)?.Open() ?? throw new IOException("Payload file missing");
                using var mem = new MemoryStream(); src.CopyTo(mem); byte[] bytes = mem.ToArray();
                if (Digest(bytes) != entry.Value) throw new IOException("Payload hash mismatch");
                plan.Add(target, bytes); knownOld.Add(target);
            }
            using JsonDocument pointer = JsonDocument.Parse(plan[Safe(root, "active-core.json")]); string dll = pointer.RootElement.GetProperty("dll").GetString()!;
            if (pointer.RootElement.GetProperty("version").GetString() != Version || !dll.StartsWith("Cores/", StringComparison.Ordinal) || Digest(plan[Safe(root, dll)]) != pointer.RootElement.GetProperty("sha256").GetString()) throw new IOException("Core pointer mismatch");
            List<(string Path, XDocument Xml)> docsAll = Registrations(year); string canonical = Safe(addins, year + "/FENDELOR.GeoSite.addin");
            // Reuses the existing canonical manifest so that other add-ins listed in it survive,
            // and starts an empty RevitAddIns document otherwise.
            XDocument final = docsAll.FirstOrDefault(d => d.Path.Equals(canonical, StringComparison.OrdinalIgnoreCase)).Xml ?? new XDocument(new XElement("RevitAddIns"));
            if (final.Root?.Name != "RevitAddIns") throw new IOException("Invalid registration root");
            // final is the same XDocument as the canonical entry in docsAll, so this loop also
            // clears its old owned entry before the fresh one is appended.
            foreach ((string path, XDocument xml) in docsAll)
            {
                if (OwnEntries(xml).Any()) Backup(root, "manifest-" + Path.GetFileName(path) + ".xml", File.ReadAllBytes(path));
                foreach (XElement owned in OwnEntries(xml).ToArray()) owned.Remove();
                // Every matching manifest is queued with its owned entries stripped. The canonical
                // file is overwritten again below.
                plan[path] = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
            }
            final.Root.Add(new XElement("AddIn", new XAttribute("Type", "Application"), new XElement("Name", "FENDELOR GeoSite"), new XElement("Assembly", Safe(root, "FENDELOR.GeoSite.Loader.dll")), new XElement("AddInId", AddinId), new XElement("FullClassName", "MelteRio.GeoSite.Loader.App"), new XElement("VendorId", "3DSA"), new XElement("VendorDescription", "FENDELOR ARCHITECTS")));
            plan[canonical] = System.Text.Encoding.UTF8.GetBytes(final.ToString());
            // Existing pointer, receipt and loader are backed up before the payload replaces them.
            foreach (string keep in new[] { "active-core.json", "installed-setup.json", "FENDELOR.GeoSite.Loader.dll" })
            { string p = Safe(root, keep); if (File.Exists(p)) Backup(root, keep, File.ReadAllBytes(p)); }
            // Receipt paths are relative to the year root and sorted, and they record the previous
            // state for later maintenance.
            plan[Safe(root, "installed-setup.json")] = JsonSerializer.SerializeToUtf8Bytes(new { version = Version, year, files = knownOld.Select(p => Path.GetRelativePath(root, p)).Order().ToArray(), previousVersion = old.Version, previousInstalled = old.Installed, retentionUntil = "2026-10-26", installedAt = DateTime.UtcNow, language });
        }
        if (production)
        {
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) throw new IOException("Maintenance executable missing");
            string target = Safe(maintenance, "FENDELOR_GeoSite_Mantenimiento.exe");
            // Copies the running executable into the maintenance folder unless it already runs
            // from there.
            if (!Path.GetFullPath(executable).Equals(target, StringComparison.OrdinalIgnoreCase)) plan[target] = File.ReadAllBytes(executable);
        }
        // An explicit path wins. Otherwise production uses the per-user config and test mode uses
        // a file under the maintenance folder.
        string licensePath = licenseConfigPath ?? (production ? LicenseBootstrap.UserConfigPath() : Safe(maintenance, "TestLicensing/license-service.json"));
        // Re-checks the license path against its own parent, which still rejects reparse points
        // along its ancestry.
        licensePath = Safe(Path.GetDirectoryName(Path.GetFullPath(licensePath))!, Path.GetFileName(licensePath));
        LicenseBootstrap.AddToPlan(source, hashes, licensePath, plan);
        Commit(plan, progress, production, () => RegisterMaintenance());
    }

    /// <summary>
    /// Writes each plan entry in order. On any failure it reverts only the entries already written,
    /// in reverse order, and then puts back the registry snapshot before rethrowing.
    /// </summary>
    private void Commit(Dictionary<string, byte[]> plan, Action<int> progress, bool production, Action registry)
    {
        var originals = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase); var written = new List<string>();
        // Snapshot taken before any write so that rollback can restore the exact earlier values.
        var oldRegistry = production ? ReadRegistration() : null;
        // Checked again because time has passed since Lease, while the plan was being built.
        if (production) CheckClosed();
        try
        {
            int done = 0; foreach (var pair in plan)
            {
                // A null original means the file did not exist, so rollback deletes it.
                originals[pair.Key] = File.Exists(pair.Key) ? File.ReadAllBytes(pair.Key) : null;
                if (pair.Value is null) { if (File.Exists(pair.Key)) File.Delete(pair.Key); }
                else Atomic(pair.Key, pair.Value);
                // Integer percentage, for example entry 3 of 8 reports 37.
                written.Add(pair.Key); progress(++done * 100 / plan.Count);
            }
            if (production) registry();
        }
        catch
        {
            foreach (string key in written.AsEnumerable().Reverse()) { byte[]? bytes = originals[key]; if (bytes is null) { if (File.Exists(key)) File.Delete(key); } else Atomic(key, bytes); }
            if (production) RestoreRegistration(oldRegistry); throw;
        }
    }

    /// <summary>
    /// Writes to a unique sibling temp file and then moves it over the target, so the target is
    /// either the old or the new content. The finally block removes the temp file if the move did
    /// not happen.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static Dictionary<string, (object Value, RegistryValueKind Kind)>? ReadRegistration()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Null when the key does not exist, which makes RestoreRegistration leave it deleted.
        return key?.GetValueNames().ToDictionary(n => n, n => (key.GetValue(n)!, key.GetValueKind(n)));
    }
    private static void RestoreRegistration(Dictionary<string, (object Value, RegistryValueKind Kind)>? values)
    {
        // Deletes first so that values added during the failed attempt do not remain.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        if (values is null) return; using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        foreach (var pair in values) key.SetValue(pair.Key, pair.Value.Value, pair.Value.Kind);
    }
    /// <summary>
    /// Writes the per-user Add/Remove Programs entry. Uninstall runs the copied maintenance
    /// executable with --uninstall.
    /// </summary>
    private void RegisterMaintenance()
    {
        string exe = Safe(maintenance, "FENDELOR_GeoSite_Mantenimiento.exe");
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "FENDELOR GeoSite"); key.SetValue("DisplayVersion", Version); key.SetValue("Publisher", "FENDELOR ARCHITECTS");
        key.SetValue("DisplayIcon", exe); key.SetValue("InstallLocation", maintenance); key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
        key.SetValue("ModifyPath", "\"" + exe + "\""); key.SetValue("NoModify", 0); key.SetValue("NoRepair", 0);
    }
    /// <summary>
    /// Removes the uninstall entry once no supported year reports an installation.
    /// </summary>
    private void RemoveRegistrationWhenNoAutodesk() { if (!Years.Any(Installed)) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
    /// <summary>
    /// Runs the release callback on every Dispose call.
    /// </summary>
    private sealed class ActionLease(Action release) : IDisposable { public void Dispose() => release(); }
}
