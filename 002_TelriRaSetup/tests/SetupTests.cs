using System.Diagnostics;

namespace TelriRa.Setup.Tests;

public class SetupTests
{
    // The silent install, run as a user would under Mono, with a scratch HOME as its profile.
    // It copies the payload, then stops at the first Windows shell step (the WScript.Shell
    // shortcut), which Mono does not have: exit code 1.
    [Fact]
    public void SilentInstallCopiesThePayloadThenStopsAtTheShellSteps()
    {
        string home = Directory.CreateTempSubdirectory("telrira-home").FullName;
        var start = new ProcessStartInfo("mono", "TelriRa-Setup.exe /S") { WorkingDirectory = AppContext.BaseDirectory };
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        using var setup = Process.Start(start)!;
        Assert.True(setup.WaitForExit(60_000));

        Assert.Equal(1, setup.ExitCode);
        string installed = Path.Combine(home, ".local", "share", "Programs", "TelriRa", "TelriRa.exe");
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TelriRa.exe")), File.ReadAllBytes(installed));
        Directory.Delete(home, true);
    }
}
