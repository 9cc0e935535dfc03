using System;
using Xunit;

namespace CplSend.Tests;

public class SelfCheckTests
{
    [Fact]
    public void CheckExitsZero()
    {
        var exe = typeof(CplBytes).Assembly.Location;
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" --check") { UseShellExecute = false });
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
    }
}
