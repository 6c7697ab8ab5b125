/*
 * Runs a fixed sequence of installer checks inside a new directory and stops at the first failure.
 * Each scenario gets its own subfolder under the root for add-ins, maintenance data and user
 * configuration, so scenarios do not share state. The Fresh scenario is reused in order by the
 * preservation, repair and uninstall checks. A migration fixture is produced by loading a baseline
 * assembly through reflection and running its older engine; the current engine then upgrades it. A
 * results file and pass count are written only when every check passes.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text;
namespace MelteRio.Setup;
internal static class HotfixTests{
/// <summary>
/// The root must be missing or empty so no earlier state affects results. The payload is read once
/// and shared by every engine except the tampered one.
/// </summary>
public static int Run(string directory,string baselineAssembly){var root=Path.GetFullPath(directory);if(Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())throw new IOException("Use a new isolated directory");Directory.CreateDirectory(root);var checks=new List<object>();var payload=InstallerWindow.Payload();
 // The entry is recorded before throwing, so a failure ends Run with the check name as the
 // exception message and no results file.
 void Check(string name,bool passed){checks.Add(new{name,passed});if(!passed)throw new Exception(name);}
 // All four engine paths sit under root/name, and the configuration path matches Config(name).
 InstallEngine Engine(string name)=>new(Path.Combine(root,name,"Addins"),Path.Combine(root,name,"Maintenance"),payload,Path.Combine(root,name,"User","license-service.json"));
 // Pointer resolves the per-year active-core.json whose "version" property the checks compare.
 string Config(string name)=>Path.Combine(root,name,"User","license-service.json");string Pointer(string name,int year)=>Path.Combine(root,name,"Addins",year.ToString(),"FENDELOR.GeoSite","active-core.json");
 var fresh=Engine("Fresh");InstallSilently(fresh,InstallEngine.Years);
 Check("Fresh installation creates valid license configuration",LicenseBootstrap.Valid(File.ReadAllBytes(Config("Fresh"))));
 Check("Fresh configuration points at supplied license center",File.ReadAllText(Config("Fresh")).Contains("https://license-center-test.example/api/"));
 foreach(var y in InstallEngine.Years)Check("Fresh pointer 1.0.1 for "+y,JsonDocument.Parse(File.ReadAllText(Pointer("Fresh",y))).RootElement.GetProperty("version").GetString()=="1.0.1");
 // Two added newlines make the file differ from anything regenerated, so byte equality after
 // reinstalling 2026 shows the valid file was left untouched.
 var original=Encoding.UTF8.GetBytes(File.ReadAllText(Config("Fresh"))+"\n\n");File.WriteAllBytes(Config("Fresh"),original);InstallSilently(fresh,new[]{2026});Check("Valid existing configuration preserved byte-for-byte",File.ReadAllBytes(Config("Fresh")).SequenceEqual(original));
 File.WriteAllText(Config("Fresh"),"{broken-json");InstallSilently(fresh,new[]{2026});Check("Invalid configuration repaired",LicenseBootstrap.Valid(File.ReadAllBytes(Config("Fresh"))));
  // The backup is found by exact content among the *.bak files, not by file name.
  Check("Invalid configuration backed up exactly",Directory.GetFiles(Path.GetDirectoryName(Config("Fresh"))!,"*.bak").Any(p=>File.ReadAllText(p)=="{broken-json"));
 var account=Path.Combine(root,"Fresh","User","account.protected");File.WriteAllText(account,"account-sentinel");fresh.Uninstall(new[]{2026},false);
 Check("Uninstall preserves license configuration",File.Exists(Config("Fresh")));
Check("Uninstall preserves account data",File.ReadAllText(account)=="account-sentinel");
// Fresh installed every year in InstallEngine.Years, so this relies on that list containing 2025
// and 2027.
Check("Uninstall preserves unselected Revit years",fresh.Installed(2025)&&fresh.Installed(2027));
 // The baseline types share full names with the current ones, so they are reached through
 // reflection. The old constructor takes three arguments and no configuration path.
 var migration=Path.Combine(root,"Migration");var oldAssembly=Assembly.LoadFrom(Path.GetFullPath(baselineAssembly));var oldEngine=oldAssembly.GetType("MelteRio.Setup.InstallEngine",true)!;var oldPayload=(byte[])oldAssembly.GetType("MelteRio.Setup.InstallerWindow",true)!.GetMethod("Payload")!.Invoke(null,null)!;
 var old=Activator.CreateInstance(oldEngine,Path.Combine(migration,"Addins"),Path.Combine(migration,"Maintenance"),oldPayload)!;
 // The 2025 and 2027 pointer texts are captured here so the later 2026-only upgrade can be shown
 // to leave them byte-identical.
 oldEngine.GetMethod("Install")!.Invoke(old,new object[]{InstallEngine.Years,true,"es",(Action<int>)(_=>{}),false,null});var oldA25=File.ReadAllText(Pointer("Migration",2025));var oldA27=File.ReadAllText(Pointer("Migration",2027));Check("Migration fixture is actual 1.0.0 install",JsonDocument.Parse(File.ReadAllText(Pointer("Migration",2026))).RootElement.GetProperty("version").GetString()=="1.0.0");
 var migrationEngine=Engine("Migration");InstallSilently(migrationEngine,new[]{2026});Check("Upgrade from 1.0.0 creates configuration",LicenseBootstrap.Valid(File.ReadAllBytes(Config("Migration"))));
 Check("Upgrade selects 1.0.1",JsonDocument.Parse(File.ReadAllText(Pointer("Migration",2026))).RootElement.GetProperty("version").GetString()=="1.0.1");
 Check("Upgrade preserves unselected 1.0.0 installations",File.ReadAllText(Pointer("Migration",2025))==oldA25&&File.ReadAllText(Pointer("Migration",2027))==oldA27);
 var migrationRecord=Path.Combine(migration,"Addins","2026","FENDELOR.GeoSite","installed-setup.json");Check("Upgrade receipt records previous 1.0.0",JsonDocument.Parse(File.ReadAllText(migrationRecord)).RootElement.GetProperty("previousVersion").GetString()=="1.0.0");
 // The progress callback throws once it is reported 100, and only an IOException escaping Install
 // counts as a rollback.
 var rollback=Engine("Rollback");var rolledBack=false;try{rollback.Install(new[]{2026},true,"es",n=>{if(n==100)throw new IOException("Injected failure after config write");},false,null);}catch(IOException){rolledBack=true;}
 Check("Failed install rolls back newly written configuration",rolledBack&&!File.Exists(Config("Rollback")));
 Check("Failed install rolls back product files",!File.Exists(Pointer("Rollback",2026)));
 Check("Empty configuration rejected",!LicenseBootstrap.Valid(Encoding.UTF8.GetBytes("{}")));
 Check("Unapproved endpoint rejected",!LicenseBootstrap.Valid(Encoding.UTF8.GetBytes(File.ReadAllText(Config("Fresh")).Replace("license-center-test.example","example.invalid"))));
 // Builds a copy of the payload where only licensing/license-service.json becomes "{}". The writer
 // is disposed at the block end, which completes the archive, and leaveOpen keeps tampered
 // readable for ToArray.
 using var tampered=new MemoryStream();using (var reader=new ZipArchive(new MemoryStream(payload),ZipArchiveMode.Read)){using var writer=new ZipArchive(tampered,ZipArchiveMode.Create,true);foreach(var entry in reader.Entries){using var output=writer.CreateEntry(entry.FullName).Open();if(entry.FullName=="licensing/license-service.json")output.Write(Encoding.UTF8.GetBytes("{}"));else using(var input=entry.Open())input.CopyTo(output);}}
 // Passes only if an IOException occurs and neither the configuration nor the 2026 pointer exists
 // afterwards.
 var blockedMigration=false;try{InstallSilently(new InstallEngine(Path.Combine(root,"Tampered","Addins"),Path.Combine(root,"Tampered","Maintenance"),tampered.ToArray(),Config("Tampered")),new[]{2026});}catch(IOException){blockedMigration=true;}Check("Tampered license configuration rejected before changes",blockedMigration&&!File.Exists(Config("Tampered"))&&!File.Exists(Pointer("Tampered",2026)));
 File.WriteAllText(Path.Combine(root,"results.json"),JsonSerializer.Serialize(new{total=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
 Console.WriteLine(checks.Count+" PASS");
 return 0;}
/// <summary>
/// Always installs with the flag set, language "es", no-op progress, false and null.
/// </summary>
internal static void InstallSilently(InstallEngine engine,int[] years){engine.Install(years,true,"es",_=>{},false,null);}}
