/*
 * Installs, updates and removes a per-year add-in from a hashed zip payload. Install and Uninstall
 * each take exclusive lock files, build a plan that maps target paths to new bytes (null means
 * delete), then hand it to Commit. Commit writes each file atomically and runs a registry step. If
 * anything throws, it restores every touched file in reverse order and restores the per-user
 * uninstall key. Every path passes through Safe, which keeps it under a chosen root and rejects
 * reparse points. KnownFiles decides which existing files belong to the add-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
namespace MelteRio.Setup;
internal sealed class InstallEngine{
 public const string Version="1.1.0";public const string AddinId="9B01DDDA-6AC4-4BAE-8AC4-D3B070178327";public static readonly int[] Years={2025,2026,2027};
 readonly string addins,maintenance;readonly byte[] payload;
 /// <summary>
 /// Both roots are normalized to full paths, so later prefix checks in Safe compare like with like;
 /// a bare drive root such as C:\ is refused for either folder.
 /// </summary>
 public InstallEngine(string addins,string maintenance,byte[] payload){this.addins=Path.GetFullPath(addins);this.maintenance=Path.GetFullPath(maintenance);this.payload=payload;if(this.addins==Path.GetPathRoot(this.addins)||this.maintenance==Path.GetPathRoot(this.maintenance))throw new IOException("Unsafe installation root");}
 /// <summary>
 /// Only years listed in Years can be detected; the default Program Files location is tried before
 /// the InstallLocation value under the 64-bit machine hive, and both need the executable to exist.
 /// </summary>
 public static bool Detected(int year){if(!Years.Contains(year))return false;if(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Autodesk","Revit "+year,"Revit.exe")))return true;using var hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var key=hive.OpenSubKey(@"SOFTWARE\Autodesk\Revit\"+year);var loc=key?.GetValue("InstallLocation") as string;return loc!=null&&File.Exists(Path.Combine(loc,"Revit.exe"));}
 /// <summary>
 /// Any one of receipt, own registration entry or core pointer counts as installed; version is null
 /// when the pointer is missing, not valid JSON or lacks "version", and the last argument is true
 /// only when the receipt exists.
 /// </summary>
 public InstallationState Inspect(int year){ValidateYears([year]);string root=Root(year),receipt=Safe(root,"installed-setup.json"),core=Safe(root,"active-core.json");string? version=null;if(File.Exists(core)){try{using var doc=JsonDocument.Parse(File.ReadAllBytes(core));version=doc.RootElement.GetProperty("version").GetString();}catch(JsonException){}catch(KeyNotFoundException){}}bool healthy=File.Exists(receipt),own=Registrations(year).Any(d=>OwnEntries(d.Xml).Any());return new(healthy||own||File.Exists(core),version,healthy);}
 public bool Installed(int year)=>Inspect(year).Installed;
 string Root(int year)=>Safe(addins,$"{year}/FENDELOR.GeoSite");
 static string Digest(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Rejects an empty, duplicated or unsupported selection; for example [2026,2026] fails because
 /// one distinct year differs from two entries.
 /// </summary>
 static void ValidateYears(int[] years){if(years.Length==0||years.Distinct().Count()!=years.Length||years.Any(y=>!Years.Contains(y)))throw new InvalidOperationException("Invalid version selection");}
 /// <summary>
 /// Entries are matched by parsed GUID rather than text, so case or brace differences still match,
 /// while a missing or malformed AddInId never does.
 /// </summary>
 static bool Own(XElement e)=>Guid.TryParse(e.Element("AddInId")?.Value,out var g)&&g==Guid.Parse(AddinId);static IEnumerable<XElement> OwnEntries(XDocument xml)=>xml.Descendants("AddIn").Where(Own);
 /// <summary>
 /// Requiring root plus a separator as prefix rejects the root itself and siblings: with root C:\A,
 /// "..\A2\x" resolves to C:\A2\x and throws; every existing ancestor up to the drive is then
 /// checked for reparse points.
 /// </summary>
 string Safe(string root,string relative){if(Path.IsPathRooted(relative))throw new IOException("Absolute product path");var full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(Path.TrimEndingDirectorySeparator(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Path outside product folder");for(var p=full;p!=null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Symbolic links are not installation targets");return full;}
 /// <summary>
 /// Only top-level .addin files in the year folder are read; unparsable files are skipped unless
 /// they mention the add-in id or carry the canonical name, in which case the run stops before any
 /// plan exists.
 /// </summary>
 List<(string Path,XDocument Xml)> Registrations(int year){string root=Safe(addins,year.ToString());var result=new List<(string,XDocument)>();if(!Directory.Exists(root))return result;foreach(var file in Directory.EnumerateFiles(root,"*.addin")){string text=File.ReadAllText(file);try{var doc=XDocument.Parse(text);if(OwnEntries(doc).Any()||Path.GetFileName(file).Equals("FENDELOR.GeoSite.addin",StringComparison.OrdinalIgnoreCase)){Safe(root,Path.GetFileName(file));result.Add((file,doc));}}catch(System.Xml.XmlException){if(text.Contains(AddinId,StringComparison.OrdinalIgnoreCase)||Path.GetFileName(file).Equals("FENDELOR.GeoSite.addin",StringComparison.OrdinalIgnoreCase))throw new IOException("GeoSite registration is damaged; no files changed");}}return result;}
 /// <summary>
 /// Manifest values are compared with Digest output using plain inequality, so they must be the
 /// same uppercase hex form.
 /// </summary>
 Dictionary<string,string> Hashes(ZipArchive zip){using var manifest=(zip.GetEntry("hashes.json")?? throw new IOException("Payload manifest missing")).Open();return JsonSerializer.Deserialize<Dictionary<string,string>>(manifest)??throw new IOException("Invalid payload manifest");}
 /// <summary>
 /// Ownership comes from the receipt's file list, or else requires an own registration entry; the
 /// active core must lie under Cores, carry the core prefix P and match its recorded hash. Payload
 /// core companions are renamed onto the installed build: key 2026/Cores/v2/P7.deps.json keeps the
 /// text from the first dot after P, so with P42.dll installed it maps to P42.deps.json beside it.
 /// </summary>
 HashSet<string> KnownFiles(int year,Dictionary<string,string> hashes){string root=Root(year);var known=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string receipt=Safe(root,"installed-setup.json");if(File.Exists(receipt)){using var doc=JsonDocument.Parse(File.ReadAllBytes(receipt));if(doc.RootElement.GetProperty("year").GetInt32()!=year)throw new IOException("Receipt year mismatch");foreach(var e in doc.RootElement.GetProperty("files").EnumerateArray())known.Add(Safe(root,e.GetString()!));}else if(!Registrations(year).Any(d=>OwnEntries(d.Xml).Any()))throw new IOException("No verified GeoSite registration; no files removed");string core=Safe(root,"active-core.json");if(File.Exists(core)){using var doc=JsonDocument.Parse(File.ReadAllBytes(core));string dll=doc.RootElement.GetProperty("dll").GetString()!,path=Safe(root,dll);if(!dll.StartsWith("Cores/",StringComparison.OrdinalIgnoreCase)&&!dll.StartsWith(@"Cores\",StringComparison.OrdinalIgnoreCase))throw new IOException("Core is outside managed folder");if(File.Exists(path)){if(!Path.GetFileName(path).StartsWith("MelteRio.GeoSite.Core.B",StringComparison.Ordinal)||Digest(File.ReadAllBytes(path))!=doc.RootElement.GetProperty("sha256").GetString())throw new IOException("Installed Core cannot be verified; no files removed");var coreDir=Path.GetDirectoryName(path)!;var basename=Path.GetFileNameWithoutExtension(path);known.Add(path);foreach(var name in hashes.Keys.Where(n=>n.StartsWith($"{year}/Cores/",StringComparison.Ordinal))){var parts=name.Split('/');if(parts.Length>=4){var rel=string.Join('/',parts.Skip(3));if(rel.StartsWith("MelteRio.GeoSite.Core.B",StringComparison.Ordinal))rel=basename+rel[rel.IndexOf('.',"MelteRio.GeoSite.Core.B".Length)..];string target=Safe(coreDir,rel);if(File.Exists(target))known.Add(target);}}}known.Add(core);}
  // Relative Assembly paths are resolved against the registration file's folder; a loader counts
  // only when it lies inside the year root, has the loader name prefix and exists.
  foreach(var (regPath,doc) in Registrations(year))foreach(var e in OwnEntries(doc)){string raw=e.Element("Assembly")?.Value??"";if(string.IsNullOrEmpty(raw))continue;string loader=Path.GetFullPath(Path.IsPathRooted(raw)?raw:Path.Combine(Path.GetDirectoryName(regPath)!,raw));if(loader.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(loader).StartsWith("FENDELOR.GeoSite.Loader",StringComparison.OrdinalIgnoreCase)&&File.Exists(loader))known.Add(Safe(root,Path.GetRelativePath(root,loader)));}
  // The standard loader location is owned even when no registration points to it.
  if(File.Exists(Safe(root,"FENDELOR.GeoSite.Loader.dll")))known.Add(Safe(root,"FENDELOR.GeoSite.Loader.dll"));
  return known;
 }
 /// <summary>
 /// FileShare.None makes a second concurrent run fail to open the same lock; per-year session locks
 /// are taken only in production and only for existing year folders, and a partial acquisition is
 /// released before rethrowing.
 /// </summary>
 IDisposable Lease(int[] years,bool production){if(production)CheckClosed();Directory.CreateDirectory(addins);var streams=new List<FileStream>();try{streams.Add(new(Safe(addins,".FENDELOR.GeoSite.setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));if(production)foreach(var year in years){string root=Root(year);if(Directory.Exists(root))streams.Add(new(Safe(root,"active-session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));}return new ActionLease(()=>{foreach(var stream in streams)stream.Dispose();});}catch{foreach(var stream in streams)stream.Dispose();throw;}}
 static void CheckClosed(){if(Process.GetProcessesByName("Revit").Length>0)throw new InvalidOperationException("Close Revit before maintenance");}
 /// <summary>
 /// Wraps the release action so a using statement frees every lock stream.
 /// </summary>
 sealed class ActionLease(Action release):IDisposable{public void Dispose()=>release();}
 /// <summary>
 /// One transaction id (UTC timestamp plus eight hex characters) names the backup folder for every
 /// year in this run. An unparsable or null installed version skips the downgrade check. An
 /// existing install starts from its owned files so the new receipt keeps tracking them.
 /// </summary>
 public void Install(int[] years,bool accepted,string language,Action<int> progress,bool production=true,string? executable=null){ValidateYears(years);if(!accepted)throw new InvalidOperationException("Terms must be accepted");if(language is not("es"or"en"))throw new InvalidOperationException("Invalid installer language");using var owned=Lease(years,production);using var zip=new ZipArchive(new MemoryStream(payload),ZipArchiveMode.Read);var hashes=Hashes(zip);var plan=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);var transaction=DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+Guid.NewGuid().ToString("N")[..8];foreach(int year in years){string root=Root(year);var state=Inspect(year);if(System.Version.TryParse(state.Version,out var old)&&old>new System.Version(Version))throw new InvalidOperationException("A newer GeoSite version is installed; downgrade refused");var known=state.Installed?KnownFiles(year,hashes):new HashSet<string>(StringComparer.OrdinalIgnoreCase);var entries=hashes.Where(p=>p.Key.StartsWith(year+"/",StringComparison.Ordinal)).ToArray();if(entries.Length<5)throw new IOException("Missing year payload");
   // Stripping "year/" maps 2026/Cores/x.dll to Cores/x.dll; each entry is hashed in memory before
   // planning, and keys differing only in case collide in the case-insensitive plan and are
   // rejected.
   foreach(var item in entries){string target=Safe(root,item.Key[(year.ToString().Length+1)..]);if(plan.ContainsKey(target))throw new IOException("Duplicate payload target");using var source=(zip.GetEntry(item.Key)?? throw new IOException("Payload file missing")).Open();using var ms=new MemoryStream();source.CopyTo(ms);byte[] bytes=ms.ToArray();if(Digest(bytes)!=item.Value)throw new IOException("Payload hash mismatch");plan.Add(target,bytes);known.Add(target);}
   // The payload's own core pointer must name this Version, a forward-slash Cores path and the
   // hash of the planned DLL; a pointer or DLL absent from the plan throws on lookup.
   using var core=JsonDocument.Parse(plan[Safe(root,"active-core.json")]);string dllRel=core.RootElement.GetProperty("dll").GetString()!;if(core.RootElement.GetProperty("version").GetString()!=Version||!dllRel.StartsWith("Cores/",StringComparison.Ordinal)||Digest(plan[Safe(root,dllRel)])!=core.RootElement.GetProperty("sha256").GetString())throw new IOException("Core pointer mismatch");
   // The canonical file's document is the same object held in registrations, so its old entries
   // are removed here before the new one is added, leaving one own entry; every file that had own
   // entries is backed up with its original bytes.
   var registrations=Registrations(year);var canonical=Safe(addins,$"{year}/FENDELOR.GeoSite.addin");var registration=registrations.FirstOrDefault(d=>d.Path.Equals(canonical,StringComparison.OrdinalIgnoreCase)).Xml??new XDocument(new XElement("RevitAddIns"));if(registration.Root?.Name!="RevitAddIns")throw new IOException("Invalid registration root");foreach(var r in registrations){if(OwnEntries(r.Xml).Any()){void B(string name,byte[] bytes)=>plan[Safe(root,$"Maintenance/Backups/{transaction}/{name}")]=bytes;B($"manifest-{Path.GetFileName(r.Path)}.xml",File.ReadAllBytes(r.Path));}foreach(var entry in OwnEntries(r.Xml).ToArray())entry.Remove();plan[r.Path]=Encoding.UTF8.GetBytes(r.Xml.ToString());}
   // Assembly is written as an absolute path to the loader in the year root.
   registration.Root.Add(new XElement("AddIn",new XAttribute("Type","Application"),new XElement("Name","FENDELOR GeoSite"),new XElement("Assembly",Safe(root,"FENDELOR.GeoSite.Loader.dll")),new XElement("AddInId",AddinId),new XElement("FullClassName","MelteRio.GeoSite.Loader.App"),new XElement("VendorId","3DSA"),new XElement("VendorDescription","FENDELOR ARCHITECTS")));
   plan[canonical]=Encoding.UTF8.GetBytes(registration.Root.Document!.ToString());
   // Existing pointer, receipt and loader are copied into the transaction backup folder before
   // Commit overwrites them.
   foreach(var name in new[]{"active-core.json","installed-setup.json","FENDELOR.GeoSite.Loader.dll"}){string p=Safe(root,name);if(File.Exists(p))plan[Safe(root,$"Maintenance/Backups/{transaction}/{name}")]=File.ReadAllBytes(p);}
   // The receipt lists owned files relative to the year root in sorted order;
   // updatedWithoutUninstall records whether the year was already installed.
   plan[Safe(root,"installed-setup.json")]=JsonSerializer.SerializeToUtf8Bytes(new{version=Version,year,files=known.Select(p=>Path.GetRelativePath(root,p)).Order().ToArray(),previousVersion=state.Version,updatedWithoutUninstall=state.Installed,termsVersion="2026-10-26",termsAcceptedAt=DateTime.UtcNow,installerLanguage=language});
  }
  // The maintenance executable is copied to its fixed location unless the given executable already
  // is that file.
  if(production){if(string.IsNullOrWhiteSpace(executable)||!File.Exists(executable))throw new IOException("Maintenance executable missing");string target=Safe(maintenance,"FENDELOR_GeoSite_Mantenimiento.exe");if(!Path.GetFullPath(executable).Equals(target,StringComparison.OrdinalIgnoreCase))plan[target]=File.ReadAllBytes(executable);}
  Commit(plan,progress,production,()=>RegisterMaintenance());}
 /// <summary>
 /// allYears is true when the selection covers every currently installed year; only then is the
 /// maintenance executable removed. A running copy is moved to a random name under the local temp
 /// folder after Commit, with move failures ignored. A registration file keeps its remaining AddIn
 /// entries or is deleted when none remain. The uninstall key is deleted only once no year is still
 /// installed.
 /// </summary>
 public void Uninstall(int[] years,bool production=true){ValidateYears(years);using var owned=Lease(years,production);using var zip=new ZipArchive(new MemoryStream(payload),ZipArchiveMode.Read);var hashes=Hashes(zip);var plan=new Dictionary<string,byte[]?>(StringComparer.OrdinalIgnoreCase);bool allYears=Years.Where(Installed).All(years.Contains);string maintenanceTarget=Safe(maintenance,"FENDELOR_GeoSite_Mantenimiento.exe");bool removingSelf=string.Equals(Environment.ProcessPath,maintenanceTarget,StringComparison.OrdinalIgnoreCase);foreach(int year in years){if(!Installed(year))throw new IOException("GeoSite is not installed for selected year");string root=Root(year);foreach(string path in KnownFiles(year,hashes))plan[path]=null;plan[Safe(root,"installed-setup.json")]=null;foreach(var registration in Registrations(year)){if(!OwnEntries(registration.Xml).Any())continue;foreach(var e in OwnEntries(registration.Xml).ToArray())e.Remove();plan[registration.Path]=registration.Xml.Descendants("AddIn").Any()?Encoding.UTF8.GetBytes(registration.Xml.ToString()):null;}}if(production&&allYears&&!removingSelf&&File.Exists(maintenanceTarget))plan[maintenanceTarget]=null;Commit(plan,_=>{},production,()=>{if(!Years.Any(Installed))Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);});if(production&&allYears&&removingSelf&&File.Exists(maintenanceTarget)){try{string temp=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Temp","FENDELOR.GeoSite","Uninstall");Directory.CreateDirectory(temp);File.Move(maintenanceTarget,Path.Combine(temp,Guid.NewGuid().ToString("N")+".exe"));}catch(IOException){}catch(UnauthorizedAccessException){}}}
 /// <summary>
 /// Originals are captured just before each change, with null meaning the file was absent. Rollback
 /// walks only completed paths in reverse. Progress is integer percent, so 3 of 8 reports 37. The
 /// registry step runs after all files, inside the same rollback scope.
 /// </summary>
 void Commit(Dictionary<string,byte[]?> plan,Action<int> progress,bool production,Action registry){var originals=new Dictionary<string,byte[]?>(StringComparer.OrdinalIgnoreCase);var written=new List<string>();var registryValues=production?ReadRegistration():null;if(production)CheckClosed();try{int i=0;foreach(var pair in plan){originals[pair.Key]=File.Exists(pair.Key)?File.ReadAllBytes(pair.Key):null;if(pair.Value==null){if(File.Exists(pair.Key))File.Delete(pair.Key);}else{Atomic(pair.Key,pair.Value);}written.Add(pair.Key);progress(++i*100/plan.Count);}if(production)registry();}catch{foreach(string path in written.AsEnumerable().Reverse()){var old=originals[path];if(old==null){if(File.Exists(path))File.Delete(path);}else Atomic(path,old);}if(production)RestoreRegistration(registryValues);throw;}}
 /// <summary>
 /// The unique temporary sibling is moved over the target with overwrite; the finally block deletes
 /// it if the move did not happen.
 /// </summary>
 static void Atomic(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temp,bytes);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Returns null when the key is absent, which RestoreRegistration treats as "leave no key".
 /// </summary>
 static Dictionary<string,(object Value,RegistryValueKind Kind)>? ReadRegistration(){using var key=Registry.CurrentUser.OpenSubKey(UninstallKey);return key?.GetValueNames().ToDictionary(n=>n,n=>(key.GetValue(n)!,key.GetValueKind(n)));}
 /// <summary>
 /// The key is always deleted first, so restoring removes values added by the failed step, and it
 /// is recreated only when a snapshot existed.
 /// </summary>
 static void RestoreRegistration(Dictionary<string,(object Value,RegistryValueKind Kind)>? values){Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);if(values==null)return;using var key=Registry.CurrentUser.CreateSubKey(UninstallKey);foreach(var v in values)key.SetValue(v.Key,v.Value.Value,v.Value.Kind);} 
 /// <summary>
 /// Writes the per-user uninstall entry; the uninstall command runs the maintenance executable with
 /// --uninstall.
 /// </summary>
 void RegisterMaintenance(){string exe=Safe(maintenance,"FENDELOR_GeoSite_Mantenimiento.exe");using var k=Registry.CurrentUser.CreateSubKey(UninstallKey)!;k.SetValue("DisplayName","FENDELOR GeoSite");k.SetValue("DisplayVersion",Version);k.SetValue("Publisher","FENDELOR ARCHITECTS");k.SetValue("DisplayIcon",exe);k.SetValue("InstallLocation",maintenance);k.SetValue("UninstallString",$"\"{exe}\" --uninstall");k.SetValue("ModifyPath",$"\"{exe}\"");k.SetValue("NoModify",0);k.SetValue("NoRepair",0);}
 const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FENDELOR.GeoSite";
}
