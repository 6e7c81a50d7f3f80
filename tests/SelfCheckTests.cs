using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Windows Forms tests and the self-check runs share one display: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each of the app's own self-checks, run as its users run it: Typovelle.exe with the switch under
/// Mono, then its report read for PASS.
/// </summary>
public class SelfCheckTests
{
    [Theory]
    [InlineData("--verify-cloud-sync", "cloud-sync-verification.txt")]
    [InlineData("--verify-focus-ui", "focus-ui-verification.txt")]
    [InlineData("--verify-typing-ui", "typing-experience-verification.txt")]
    [InlineData("--verify-audit-ui", "audit-ui-verification.txt")]
    [InlineData("--verify-navigation-ui", "lesson-navigation-verification.txt")]
    [InlineData("--verify-theme-ui", "theme-ui-verification.txt")]
    [InlineData("--verify-coach-ui", "coach-ui-verification.txt")]
    public void SelfCheckWritesPass(string option, string report)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string path = Path.Combine(folder, report);
        // The checks that save screenshots report into the data folder instead of beside the exe.
        if (option == "--verify-navigation-ui" || option == "--verify-theme-ui" || option == "--verify-coach-ui")
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Data", report);
        File.Delete(path);
        using (var run = Process.Start(new ProcessStartInfo("mono", "Typovelle.exe " + option) { WorkingDirectory = folder, UseShellExecute = false }))
        {
            Assert.True(run.WaitForExit(300000), option + " did not finish");
            Assert.StartsWith("PASS", File.ReadAllText(path));
            Assert.Equal(0, run.ExitCode);
        }
    }
}
