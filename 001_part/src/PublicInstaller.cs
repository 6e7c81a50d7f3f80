/*
 * Installs a bundled zip payload for the current Windows user, or only checks it. Main reads the
 * embedded archive and its manifest, then verifies each listed entry against the allowlist, its
 * declared size and its SHA-256 before anything is written. With --verify-only it writes a PASS or
 * FAIL report next to the executable. Otherwise it asks for consent, refuses while the installed
 * copy is running, writes the files, makes shortcuts and records an uninstall entry. Uninstall
 * uses the same allowlist, InstallPath and shortcut ownership check, so it removes only what setup
 * could have placed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal class PublicInstaller {
 const string Version="3.7.5";
 const string InstallSlot="3.7.1";
 const string Product="Typovelle";
 const string RegistryKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TypovelleFree";
 /// <summary>
 /// Every name that may be written or deleted must appear here; SafePath rejects any other name,
 /// which also limits what Uninstall can remove.
 /// </summary>
 static readonly string[] Allowed={"Typovelle.exe","Uninstall.exe","lessons.json","motivation.json","app-icon.png",
 "TypeMaster.ico","home-hero.png","world-day.png","world-dusk.png","world-night.png","world-river.png","world-garden.png","world-snow.png",
 "RobotoMono-Regular.ttf","RobotoMono-OFL.txt","public-release.flag","README.txt","public-manifest.json"};
 class Manifest { public string version { get; set; } public Asset[] files { get; set; } }
 class Asset { public string name { get; set; } public string sha256 { get; set; } public long bytes { get; set; } }
 static string Parent { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","TypovelleFree"); } }
 /// <summary>
 /// The folder name is built from InstallSlot, not Version, so the folder is always Studio-3.7.1.
 /// </summary>
 static string InstallPath{get{return Path.Combine(Parent,"Studio-"+InstallSlot);}}
 /// <summary>
 /// Returns lowercase hex, so manifest sha256 values must also be lowercase to match.
 /// </summary>
 static string Hash(byte[] value){using(var sha=SHA256.Create())return string.Concat(sha.ComputeHash(value).Select(b=>b.ToString("x2")));}
 /// <summary>
 /// A name must be on the allowlist and be a bare file name, so "sub\lessons.json" or "..\x" fails
 /// before any path is built. The resolved path must then lie strictly inside root: root C:\P with
 /// "lessons.json" gives C:\P\lessons.json, which starts with "C:\P\" and passes.
 /// </summary>
 static string SafePath(string root,string relative){if(string.IsNullOrWhiteSpace(relative)||!Allowed.Contains(relative)||relative!=Path.GetFileName(relative))throw new Exception("Unexpected package entry.");string full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Unsafe destination.");return full;}
 [STAThread] static void Main(string[] args){
  Application.EnableVisualStyles();
  try{ using(var resource=typeof(PublicInstaller).Assembly.GetManifestResourceStream("public-payload.zip")) using(var archive=new ZipArchive(resource,ZipArchiveMode.Read)){
   var manifestEntry=archive.GetEntry("public-manifest.json");if(manifestEntry==null)throw new Exception("Manifest missing.");string manifestText;using(var reader=new StreamReader(manifestEntry.Open(),Encoding.UTF8))manifestText=reader.ReadToEnd();
   // The archive must hold exactly the listed assets plus the manifest entry: 17 listed files
   // require 18 entries, so an extra or missing entry fails here.
   var manifest=new JavaScriptSerializer().Deserialize<Manifest>(manifestText);if(manifest==null||manifest.version!=Version||manifest.files==null||manifest.files.Length<10||archive.Entries.Count!=manifest.files.Length+1)throw new Exception("Invalid package manifest.");
   // SafePath runs only as a name check here and its result is discarded. Files are buffered and
   // hashed in memory, so a failure on any asset aborts before anything is written. Duplicate
   // names are caught case-insensitively, and entries over the size cap are rejected.
   var files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);foreach(var asset in manifest.files){SafePath(InstallPath,asset.name);var entry=archive.GetEntry(asset.name);if(entry==null||files.ContainsKey(asset.name)||entry.Length!=asset.bytes||entry.Length>026214400L)throw new Exception("Package entry missing or invalid.");using(var copy=new MemoryStream()){using(var input=entry.Open())input.CopyTo(copy);var bytes=copy.ToArray();if(Hash(bytes)!=asset.sha256)throw new Exception("Package verification failed: "+asset.name);files.Add(asset.name,bytes);}}
   // The check ends here with no install, and the report counts the verified entries.
   if(args.Contains("--verify-only")){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"public-installer-verification.txt"),"PASS: "+files.Count+" allowlisted native runtime files; hashes and sizes verified; no private PDFs, OAuth files, owner policy, learner progress, browser runtime, source code or local website; installer payload paths checked. No files installed and no user data modified.");return;}
   if(MessageBox.Show("Typovelle 3.7.5\n\nInstall the offline Windows typing app for this Windows user?\n\nবাংলা ৬০০ ও English ৬০০ লেসন। ইন্টারনেট ছাড়াই অনুশীলন করা যাবে।\nতোমার আগের ব্যক্তিগত অ্যাপ ও অগ্রগতি পরিবর্তন করা হবে না।",Product,MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
   // Only a Typovelle process running from InstallPath blocks setup. Processes whose module path
   // cannot be read are treated as unrelated.
   if(Process.GetProcessesByName(Product).Any(p=>{try{return string.Equals(Path.GetDirectoryName(p.MainModule.FileName),InstallPath,StringComparison.OrdinalIgnoreCase);}catch{return false;}}))throw new Exception("Close Typovelle and run the installer again.");
   // The original manifest text is written last, UTF-8 without a byte-order mark, and replaces any
   // manifest copy from the loop.
   Directory.CreateDirectory(InstallPath);foreach(var item in files)File.WriteAllBytes(SafePath(InstallPath,item.Key),item.Value);File.WriteAllText(SafePath(InstallPath,"public-manifest.json"),manifestText,new UTF8Encoding(false));
   CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs"));
   // UninstallString points at Uninstall.exe from the payload, and NoModify and NoRepair leave
   // only removal offered.
   using(var registry=Registry.CurrentUser.CreateSubKey(RegistryKey)){registry.SetValue("DisplayName",Product);registry.SetValue("DisplayVersion",Version);registry.SetValue("Publisher",Product);registry.SetValue("InstallLocation",InstallPath);registry.SetValue("DisplayIcon",Path.Combine(InstallPath,"Typovelle.exe"));registry.SetValue("UninstallString","\""+Path.Combine(InstallPath,"Uninstall.exe")+"\"");registry.SetValue("URLInfoAbout","https://typing-tutor.example/download");registry.SetValue("NoModify",1);registry.SetValue("NoRepair",1);}
   if(MessageBox.Show("ইনস্টল সম্পন্ন হয়েছে।\n\nDesktop বা Start Menu থেকে Typovelle খোলা যাবে।\nএখনই অ্যাপ খুলবে?",Product,MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start(new ProcessStartInfo(Path.Combine(InstallPath,"Typovelle.exe")){UseShellExecute=true,WorkingDirectory=InstallPath});
  }}catch(Exception error){Environment.ExitCode=1;if(args.Contains("--verify-only"))File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"public-installer-verification.txt"),"FAIL: "+error);else MessageBox.Show(error.Message,Product,MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
 /// <summary>
 /// Writes Typovelle.lnk into directory. It never overwrites a shortcut of the same name that
 /// points elsewhere, and it removes the older "Typovelle Free.lnk" only if that one targets this
 /// install.
 /// </summary>
 static void CreateShortcut(string directory){
  Directory.CreateDirectory(directory);
  dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");string link=Path.Combine(directory,"Typovelle.lnk");dynamic shortcut=shell.CreateShortcut(link);
  if(File.Exists(link)&&!OwnedShortcut(shortcut))return;
  shortcut.TargetPath=Path.Combine(InstallPath,"Typovelle.exe");shortcut.WorkingDirectory=InstallPath;shortcut.IconLocation=Path.Combine(InstallPath,"TypeMaster.ico");shortcut.Description="Offline Bengali Unicode and English typing practice";shortcut.Save();
  string oldLink=Path.Combine(directory,"Typovelle Free.lnk");if(File.Exists(oldLink)&&OwnedShortcut(shell.CreateShortcut(oldLink)))File.Delete(oldLink);
 }
 /// <summary>
 /// A shortcut counts as ours only when its full target path equals InstallPath\Typovelle.exe,
 /// ignoring case. An empty target never matches.
 /// </summary>
 static bool OwnedShortcut(object link){string target=(string)((dynamic)link).TargetPath;return !String.IsNullOrEmpty(target)&&String.Equals(Path.GetFullPath(target),Path.Combine(InstallPath,"Typovelle.exe"),StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Run without arguments, it asks for confirmation and starts a temp copy with --remove. The copy
 /// does the deletion.
 /// </summary>
 static void Uninstall(string[] args){
  if(args.Length==2&&args[0]=="--remove"){
   // Removal proceeds only for the exact InstallPath that also holds public-release.flag.
   string target=Path.GetFullPath(args[1]);if(!string.Equals(target,Path.GetFullPath(InstallPath),StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(target,"public-release.flag")))throw new Exception("Not a Typovelle installation.");
   // A running copy gets three seconds to close, or removal stops. Access errors on other
   // processes are ignored.
   foreach(var process in Process.GetProcessesByName(Product)){try{if(string.Equals(Path.GetDirectoryName(process.MainModule.FileName),target,StringComparison.OrdinalIgnoreCase)){process.CloseMainWindow();if(!process.WaitForExit(3000))throw new Exception("Close Typovelle before uninstalling.");}}catch(System.ComponentModel.Win32Exception){ }}
   // Only allowlisted names are deleted, so saved practice data and other files stay. The folder
   // is removed only if nothing else remains.
   foreach(string relative in Allowed){string path=SafePath(target,relative);if(File.Exists(path))File.Delete(path);}
   if(Directory.Exists(target)&&Directory.GetFileSystemEntries(target).Length==0)Directory.Delete(target,false);
   foreach(string dir in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs")}){
    string link=Path.Combine(dir,"Typovelle.lnk");if(File.Exists(link)){dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");if(OwnedShortcut(shell.CreateShortcut(link)))File.Delete(link);}
   }
   Registry.CurrentUser.DeleteSubKeyTree(RegistryKey,false);MessageBox.Show("Typovelle সরানো হয়েছে। তোমার অনুশীলনের ডেটা রাখা হয়েছে।",Product);return;
  }
  if(MessageBox.Show("এই Windows ব্যবহারকারীর Typovelle সরাবে?\nতোমার অনুশীলনের ডেটা এবং ব্যক্তিগত Typovelle অ্যাপ রাখা হবে।",Product,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  // Running from a temp copy lets Uninstall.exe inside the install folder be deleted too.
  string temp=Path.Combine(Path.GetTempPath(),"TypovelleFree-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Application.ExecutablePath,temp);Process.Start(new ProcessStartInfo(temp,"--remove \""+InstallPath+"\""){UseShellExecute=true});
 }
#if UNINSTALL
 // Uninstall.exe starts here and shows errors the way Main does.
 static class Start{[STAThread] static void Main(string[] args){Application.EnableVisualStyles();try{Uninstall(args);}catch(Exception error){Environment.ExitCode=1;MessageBox.Show(error.Message,Product,MessageBoxButtons.OK,MessageBoxIcon.Error);}}}
#endif
}
