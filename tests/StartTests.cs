using System;
using Xunit;

namespace CplSend.Tests;

public class StartTests
{
    [Fact]
    public void InstallsItselfAndOpensFromTheInstallFolder()
    {
        var home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cplsend-home-" + Guid.NewGuid().ToString("N"));
        var installDir = System.IO.Path.Combine(home, ".local", "share", "Technician App");
        var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(CplBytes).Assembly.Location + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        try
        {
            var first = System.Diagnostics.Process.Start(start);
            Assert.True(first.WaitForExit(30000));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(installDir, "CplSend.exe")));
            var log = System.IO.Path.Combine(installDir, "cplsend.log");
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!System.IO.File.Exists(log) && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(200);
            Assert.Contains(" open ", System.IO.File.ReadAllText(log));
        }
        finally
        {
            foreach (var dir in System.IO.Directory.GetDirectories("/proc"))
            {
                if (int.TryParse(System.IO.Path.GetFileName(dir), out var pid) && ReadCommandLine(dir).Contains(installDir))
                    System.Diagnostics.Process.GetProcessById(pid).Kill();
            }
            System.IO.Directory.Delete(home, true);
        }
    }

    static string ReadCommandLine(string dir)
    {
        try
        {
            return System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "cmdline"));
        }
        catch (Exception)
        {
            return "";
        }
    }
}
