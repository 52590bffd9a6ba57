using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

public class KongConnectLauncherTests
{
    private const string Release = "KongConnect-v0.12.3/";
    private static readonly MethodInfo ExtractRelease = Type.GetType("KongConnectLauncher, KongConnectLauncher").GetMethod("ExtractRelease", BindingFlags.NonPublic | BindingFlags.Static);

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    private static string Launch(string dataHome, string workingDirectory, string arguments)
    {
        string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KongConnectLauncher.exe");
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + launcher + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory };
        // Releases then land under a fresh folder, one per test.
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (Process process = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    private static string SingleRelease(string dataHome)
    {
        string release = Assert.Single(Directory.GetDirectories(Path.Combine(dataHome, "KongConnect", "Releases")));
        Assert.Matches("^KongConnect-v0\\.12\\.3-[0-9A-F]{16}$", Path.GetFileName(release));
        return release;
    }

    private static void Extract(string target, params string[] entries)
    {
        using (MemoryStream payload = new MemoryStream())
        {
            // The archive must be disposed to write the zip directory, and leaveOpen keeps the
            // stream usable afterwards.
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Create, true)) foreach (string entry in entries) archive.CreateEntry(entry);
            payload.Position = 0;
            // Reflection wraps the method's exception in TargetInvocationException, so it is
            // unwrapped for Assert.Throws to see InvalidDataException.
            try { ExtractRelease.Invoke(null, new object[] { payload, target }); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
    }

    [Fact]
    public void VerifyExtractsTheReleaseWithoutStartingIt()
    {
        string dataHome = NewFolder();
        Assert.Equal("", Launch(dataHome, dataHome, "--verify"));
        Assert.True(File.Exists(Path.Combine(SingleRelease(dataHome), "KongConnect.ps1")));
    }

    [Fact]
    public void StartRunsTheReleaseScriptThroughPowerShell()
    {
        string dataHome = NewFolder();
        string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");
        string output = Launch(dataHome, stubs, "");
        Assert.Contains("Kong Connect v0.12.3 started in " + SingleRelease(dataHome), output);
    }

    /// <summary>
    /// Cases: an entry outside the release folder, a bare folder entry, a nested path, and no
    /// KongConnect.ps1.
    /// </summary>
    [Theory]
    [InlineData(Release + "KongConnect.ps1", "Other/Kong.psm1")]
    [InlineData(Release + "KongConnect.ps1", Release)]
    [InlineData(Release + "KongConnect.ps1", Release + "lib/Kong.psm1")]
    [InlineData(Release + "Kong.psm1", Release + "Kong.psd1")]
    public void RefusesAnUnexpectedReleaseAndLeavesNothing(string first, string second)
    {
        string root = NewFolder();
        Assert.Throws<InvalidDataException>(() => Extract(Path.Combine(root, "release"), first, second));
        // Even the target folder must not exist after a refusal.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void ExtractsEveryFileOnceAndKeepsAnExistingRelease()
    {
        string target = Path.Combine(NewFolder(), "release");
        Extract(target, Release + "KongConnect.ps1", Release + "Kong.psm1");
        // An existing target is kept, so this archive's file must not appear.
        Extract(target, "Other/Kong.psm1");
        // Ordinal sort gives a stable order to compare.
        Assert.Equal(new[] { "Kong.psm1", "KongConnect.ps1" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }
}
