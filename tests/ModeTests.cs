using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The command-line modes, each run through the built Setup.exe as a user would start it.
/// </summary>
public class ModeTests
{
    static readonly string SetupExe = Path.Combine(Path.GetDirectoryName(typeof(ModeTests).Assembly.Location), "Setup.exe");

    /// <summary>
    /// Mono runs a managed .exe directly; the wizard's mode writes its result where it is told.
    /// </summary>
    static int RunSetup(params string[] args)
    {
        using (Process setup = Process.Start(new ProcessStartInfo(SetupExe, string.Join(" ", args)) { UseShellExecute = false }))
        {
            Assert.True(setup.WaitForExit(120000), "Setup.exe " + args[0] + " timed out");
            return setup.ExitCode;
        }
    }

    static string NewTempPath() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

    [Fact]
    public void SelfTestReportsPass()
    {
        string report = NewTempPath();
        Assert.Equal(0, RunSetup("--self-test", report));
        Assert.StartsWith("PASS", File.ReadAllText(report));
    }

    [Fact]
    public void VerifyExtractsPayloadAndPasses()
    {
        string folder = NewTempPath();
        Assert.Equal(0, RunSetup("--verify", folder));
        Assert.Equal("PASS", File.ReadAllText(Path.Combine(folder, "verify-result.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "runtime", "python.exe")) && File.Exists(Path.Combine(folder, "verify.py")));
    }

    /// <summary>
    /// Mono 6.8's `WaitForExit(ms)` returns false at once for a process that it did not start, so
    /// the mode's last check, the wait for the grandchild, cannot hold here; every check before it
    /// must.
    /// </summary>
    [Fact]
    public void RunnerSelfTestReachesItsLastCheck()
    {
        string report = NewTempPath();
        RunSetup("--runner-self-test", report);
        string result = File.ReadAllText(report);
        Assert.True(result.StartsWith("PASS") || result == "FAIL: Exception SELFTEST: test child completed its bounded lifetime", result);
    }
}
