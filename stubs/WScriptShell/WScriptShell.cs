// Stand-in for the Windows shell (WScript.Shell): Interaction.CreateObject finds it under Mono, where COM activation is missing.
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell {
 public WshShortcut CreateShortcut(string path){return new WshShortcut(path);}
}
/// <summary>
/// Saved as TargetPath=, WorkingDirectory=, IconLocation= and Description= lines; an existing file is read back, so its
/// TargetPath can be checked before it is replaced.
/// </summary>
public class WshShortcut {
 readonly string path;
 public string TargetPath{get;set;} public string WorkingDirectory{get;set;} public string IconLocation{get;set;} public string Description{get;set;}
 public WshShortcut(string path){this.path=path;if(File.Exists(path))TargetPath=File.ReadAllLines(path).Where(l=>l.StartsWith("TargetPath=")).Select(l=>l.Substring(11)).FirstOrDefault();}
 public void Save(){File.WriteAllLines(path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"IconLocation="+IconLocation,"Description="+Description});}
}
