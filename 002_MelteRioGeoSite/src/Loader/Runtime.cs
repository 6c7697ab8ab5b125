/*
 * Loads a core assembly named by active-core.json, checks it against that record, and forwards
 * Revit commands and idle ticks to its static CoreEntry type by reflection. Before loading, the
 * DLL path must sit under the Cores folder, and its SHA-256 and assembly name must match the
 * record. _entry and _hash hold the loaded core, and an unchanged hash skips the reload. _lease
 * keeps a read handle on active-session.lock open while the core reports it cannot reload, and
 * closes it whenever CanReload is true.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelteRio.GeoSite.Loader;
internal static class Runtime
{
    /// <summary>
    /// All loader files, logs and cores are resolved relative to the loader assembly's own folder.
    /// </summary>
    static readonly string Root = Path.GetDirectoryName(typeof(App).Assembly.Location)!;
    static Type? _entry;
    static string? _hash;
    static FileStream? _lease;
    internal static void Log(string category, string detail)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Root, "logs"));
            File.AppendAllText(Path.Combine(Root, "logs", "loader.log"), $"{DateTime.UtcNow:O} PID={Environment.ProcessId} {category} {detail}\n");
        }
        catch { }
    }
    /// <summary>
    /// True before any core is loaded; after that, the core's static CanReload property decides.
    /// </summary>
    static bool CanReload => _entry == null || (bool)_entry.GetProperty("CanReload")!.GetValue(null)!;
    static void LoadCurrentCore()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "active-core.json")));
        var r = doc.RootElement;
        if (r.GetProperty("contractVersion").GetInt32() != 1) throw new InvalidOperationException("El Core requiere otra versión del cargador.");
        var dll = Path.GetFullPath(Path.Combine(Root, r.GetProperty("dll").GetString()!));
        var cores = Path.GetFullPath(Path.Combine(Root, "Cores"));
        // Adding the separator rejects sibling folders such as "CoresX" that share the prefix.
        if (!dll.StartsWith(cores + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Ruta de Core fuera del paquete.");
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll)));
        if (hash != r.GetProperty("sha256").GetString()) throw new InvalidOperationException("La copia del Core no coincide con su registro.");
        var name = AssemblyName.GetAssemblyName(dll).Name!;
        if (!name.StartsWith("MelteRio.GeoSite.Core.B", StringComparison.Ordinal) || name != r.GetProperty("assemblyName").GetString()) throw new InvalidOperationException("Identidad del Core inválida.");
        if (hash == _hash) return;
        // The default context cannot hold two assemblies with the same name, so each new build
        // needs a new assembly name.
        if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name)) throw new InvalidOperationException("Esta identidad de Core ya fue cargada. Compila una identidad nueva.");
        var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
        var t = asm.GetType("MelteRio.GeoSite.CoreEntry", true)!;
        if ((int)t.GetProperty("ContractVersion")!.GetValue(null)! != 1) throw new InvalidOperationException("Contrato de Core incompatible.");
        _entry = t; _hash = hash; Log("CORE_LOADED", $"{name} SHA256={hash} path={dll}");
    }
    internal static Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        // The lock is opened before loading, and the finally block closes it again unless the core
        // reports it cannot reload.
        _lease ??= new FileStream(Path.Combine(Root, "active-session.lock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        try
        {
            if (CanReload) LoadCurrentCore();
            // The ref parameter goes through the argument array, and Invoke writes the core's
            // value back into a[1].
            object?[] a = [data, message, elements];
            var result = (Autodesk.Revit.UI.Result)_entry!.GetMethod("Execute")!.Invoke(null, a)!;
            message = (string)a[1]!;
            return result;
        }
        catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        finally { if (CanReload) Release(); }
    }
    internal static void Idle(Autodesk.Revit.UI.UIApplication app)
    {
        var d = app.ActiveUIDocument?.Document;
        // Bootstraps only when no core is loaded yet and the active document is a non-family,
        // non-modifiable one containing this shared parameter.
        if (_entry == null && d is { IsFamilyDocument: false, IsModifiable: false } && Autodesk.Revit.DB.SharedParameterElement.Lookup(d, new Guid("E929A202-6CB5-4EA1-B3D8-B93E9A6C4279")) != null)
        {
            _lease ??= new FileStream(Path.Combine(Root, "active-session.lock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
            try { LoadCurrentCore(); Log("CORE_BOOTSTRAPPED_FOR_LABELS", d.Title); }
            finally { if (CanReload) Release(); }
        }
        _entry?.GetMethod("PushLiveState")!.Invoke(null, [app]);
        if (CanReload) Release();
    }
    static void Release() { _lease?.Dispose(); _lease = null; }
    /// <summary>
    /// Returns false and keeps the lock while the core refuses reload.
    /// </summary>
    internal static bool ReleaseClosedSession() { if (!CanReload) return false; Release(); return true; }
    internal static void Shutdown() { try { _entry?.GetMethod("Shutdown")!.Invoke(null, null); } finally { Release(); } }
}
