// Example host: plays Revit's part with the Revit API stand-in, and no more. It lays out the add-in
// folder as the installer does, loads the loader's App from there, starts it, clicks its button,
// raises Idling, runs the external events the core raises, then shuts the add-in down.
// Usage: ExampleHost CORE.dll   (the built core, MelteRio.GeoSite.Core.B*.dll)
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

if (args.Length != 1 || !File.Exists(args[0])) { Console.Error.WriteLine("Usage: ExampleHost CORE.dll"); return 2; }
var root = Path.Combine(Directory.CreateTempSubdirectory("geosite-host").FullName, "2026", "FENDELOR.GeoSite");
Directory.CreateDirectory(Path.Combine(root, "Cores"));
var loaderPath = Path.Combine(root, "FENDELOR.GeoSite.Loader.dll");
File.Copy(Path.Combine(AppContext.BaseDirectory, "FENDELOR.GeoSite.Loader.dll"), loaderPath);
var core = Path.Combine(root, "Cores", Path.GetFileName(args[0]));
// Copies every file whose name is the core's stem plus any extension, the DLL itself included,
// into Cores, so the core and its companions sit together where the manifest points.
foreach (var companion in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(args[0]))!, Path.GetFileNameWithoutExtension(args[0]) + ".*"))
    File.Copy(companion, Path.Combine(root, "Cores", Path.GetFileName(companion)));
// The hash is taken from the copied file, as uppercase hex from Convert.ToHexString, and the
// assembly name is read from it too, so both describe the file the manifest names; contractVersion
// and version are fixed values.
File.WriteAllText(Path.Combine(root, "active-core.json"), JsonSerializer.Serialize(new
{
    contractVersion = 1, version = "1.1.0", dll = "Cores/" + Path.GetFileName(core),
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(core))), assemblyName = AssemblyName.GetAssemblyName(core).Name
}));
Console.WriteLine($"Installed folder: {root}");

var document = new Document("Proyecto GeoSite");
var uiApplication = new UIApplication(document);
var controlled = new UIControlledApplication(uiApplication);
var loader = AssemblyLoadContext.Default.LoadFromAssemblyPath(loaderPath);
var app = (IExternalApplication)Activator.CreateInstance(loader.GetType("MelteRio.GeoSite.Loader.App", true)!)!;

bool Step(string name, Func<Result> action)
{
    try { Console.WriteLine($"{name}: {action()}"); return true; }
    catch (Exception ex) { Console.WriteLine($"{name} stopped: {ex.GetType().Name}: {ex.Message}"); return false; }
}

Step("OnStartup", () => app.OnStartup(controlled));
PushButtonData? button = null;
foreach (var (tab, panels) in controlled.Tabs)
    foreach (var panel in panels)
        foreach (var item in panel.Items)
        {
            Console.WriteLine($"Ribbon: {tab} / {panel.Name} / {item.Text.Replace('\n', ' ')} -> {item.ClassName}");
            // The ??= keeps the first item across all tabs and panels; the later ones are only
            // printed.
            button ??= item;
        }
if (button != null)
{
    // The command type is loaded from the path the button names, into the default load context
    // like the loader, and is created with its parameterless constructor.
    var command = (IExternalCommand)Activator.CreateInstance(
        AssemblyLoadContext.Default.LoadFromAssemblyPath(button.AssemblyName).GetType(button.ClassName, true)!)!;
    string message = "";
    Step("Click " + button.Name, () => command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet()));
}
else Console.WriteLine("No ribbon button: the click is skipped.");
controlled.RaiseIdling();
Console.WriteLine("Idling raised.");
while (ExternalEvent.TakeRaised() is { } handler)
{
    handler.Execute(uiApplication);
    Console.WriteLine($"External event {handler.GetName()}: elements in document = {document.Elements.Count}");
}
Step("OnShutdown", () => app.OnShutdown(controlled));
return 0;
