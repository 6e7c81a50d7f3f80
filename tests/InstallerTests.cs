/*
 * Checks the installer's package verification and its uninstall guard by invoking private static
 * methods of PublicInstaller. Verify runs Main with --verify-only and returns the report file's
 * text followed by the exit code. Repacked takes the payload embedded in the built installer,
 * unpacks it and lets a test alter the files. It then zips them again and compiles
 * PublicInstaller.cs afresh with that zip embedded, so a damaged package is tested without
 * touching the real build.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.CSharp;
using Xunit;

public class InstallerTests {
  const BindingFlags Private=BindingFlags.NonPublic|BindingFlags.Static;
  /// <summary>Runs the installer's Main with --verify-only and returns its report and exit code.</summary>
  static string Verify(Assembly installer){
    // The report is written beside the test binaries and deleted first, so a stale report is never
    // read.
    string report=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"public-installer-verification.txt");File.Delete(report);
    installer.GetType("PublicInstaller").GetMethod("Main",Private).Invoke(null,new object[]{new[]{"--verify-only"}});
    // Main sets Environment.ExitCode on the test process itself, so the test reads it and then
    // resets it to 0 for the tests that follow.
    string result=File.ReadAllText(report)+" exit "+Environment.ExitCode;Environment.ExitCode=0;return result;
  }
  /// <summary>Compiles PublicInstaller.cs with the built payload after change has edited its unpacked files.</summary>
  static Assembly Repacked(Action<string> change){
    string dir=Path.Combine(Path.GetTempPath(),"setup-"+Guid.NewGuid().ToString("N")),files=Path.Combine(dir,"files"),zip=Path.Combine(dir,"public-payload.zip");Directory.CreateDirectory(dir);
    using(var resource=typeof(PublicInstaller).Assembly.GetManifestResourceStream("public-payload.zip"))using(var file=File.Create(zip))resource.CopyTo(file);
    // The embedded payload is copied out, unpacked, changed, and zipped again from the changed
    // folder.
    ZipFile.ExtractToDirectory(zip,files);File.Delete(zip);change(files);ZipFile.CreateFromDirectory(files,zip);
    // Climbs parent folders from the test output until one holds the installer source.
    var source=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);while(!File.Exists(Path.Combine(source.FullName,"001_part/src/PublicInstaller.cs")))source=source.Parent;
    // The executable takes the temp folder's unique name, so each compile writes a new file.
    var options=new CompilerParameters(new[]{"System.dll","System.Core.dll","System.Windows.Forms.dll","System.IO.Compression.dll","System.Web.Extensions.dll","Microsoft.CSharp.dll","Microsoft.VisualBasic.dll"},Path.Combine(dir,Path.GetFileName(dir)+".exe")){GenerateExecutable=true};
    options.EmbeddedResources.Add(zip);
    var built=new CSharpCodeProvider().CompileAssemblyFromFile(options,Path.Combine(source.FullName,"001_part/src/PublicInstaller.cs"));
    // A compile error fails the test here, before any verification runs.
    Assert.False(built.Errors.HasErrors);return built.CompiledAssembly;
  }
  /// <summary>
  /// The report must show a PASS with a two-digit allowlist count from 10 to 19 and exit code 0.
  /// </summary>
  [Fact] public void BuiltPayloadPassesVerification(){Assert.Matches("^PASS: 1[0-9] allowlisted .* exit 0$",Verify(typeof(PublicInstaller).Assembly));}
  [Fact] public void WrongHashFailsVerification(){
    // Flipping the lowest bit of README.txt's first byte changes its content but not its name, so
    // the failure must name README.txt.
    string result=Verify(Repacked(dir=>{var bytes=File.ReadAllBytes(Path.Combine(dir,"README.txt"));bytes[0]^=1;File.WriteAllBytes(Path.Combine(dir,"README.txt"),bytes);}));
    Assert.StartsWith("FAIL: System.Exception: Package verification failed: README.txt",result);Assert.EndsWith("exit 1",result);
  }
  [Fact] public void EntryOffTheAllowlistFailsVerification(){
    // The manifest is renamed along with the file, so notes.txt is rejected because it is not on
    // the allowlist.
    string result=Verify(Repacked(dir=>{File.Move(Path.Combine(dir,"README.txt"),Path.Combine(dir,"notes.txt"));string manifest=Path.Combine(dir,"public-manifest.json");File.WriteAllText(manifest,File.ReadAllText(manifest).Replace("README.txt","notes.txt"));}));
    Assert.StartsWith("FAIL: System.Exception: Unexpected package entry.",result);Assert.EndsWith("exit 1",result);
  }
  [Fact] public void UninstallRefusesAFolderThatIsNotTheInstallation(){
    string dir=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"other-"+Guid.NewGuid().ToString("N"))).FullName;
    File.WriteAllText(Path.Combine(dir,"public-release.flag"),"");File.WriteAllText(Path.Combine(dir,"lessons.json"),"{}");
    // The marker file and lessons.json are not enough. The exception comes wrapped in
    // TargetInvocationException, and lessons.json must still exist afterwards.
    var error=Assert.Throws<TargetInvocationException>(()=>typeof(PublicInstaller).GetMethod("Uninstall",Private).Invoke(null,new object[]{new[]{"--remove",dir}}));
    Assert.Equal("Not a Typovelle installation.",error.InnerException.Message);Assert.True(File.Exists(Path.Combine(dir,"lessons.json")));
  }
}
