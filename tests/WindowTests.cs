using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CplSend.Tests;

/// <summary>
/// The printer jobs through MainForm as the program builds it, against stubs/printer.py at /dev/usb/lp0.
/// </summary>
public sealed class WindowTests : IDisposable
{
    System.Collections.Concurrent.ConcurrentQueue<string> received;
    System.Diagnostics.Process printer;
    MainForm form;

    [Fact]
    public void ConnectAndRefresh()
    {
        StartPrinter();
        Open();
        AssertStatus("/dev/usb/lp0", true);
        StopPrinter();
        Click("Refresh");
        AssertStatus("no Cognitive USB printer", false);
        var log = System.IO.File.ReadAllLines(System.IO.Path.Combine(Program.InstallDir, "cplsend.log"));
        Assert.EndsWith(" refresh", log[log.Length - 2]);
        Assert.EndsWith(" open none", log[log.Length - 1]);
        StartPrinter();
        Click("Refresh");
        AssertStatus("/dev/usb/lp0", true);
    }

    [Fact]
    public void SendShowsTextBinaryAndMissingReplies()
    {
        StartPrinter();
        Open();
        Cpl().Text = "!SHOW MODELNUMBER";
        Click("Send");
        Assert.Equal("CPL-STANDIN", Reply().Text.Trim());
        Cpl().Text = "!QS";
        Click("Send");
        Assert.Equal("00", Reply().Text);
        Cpl().Text = "!SHOW ";
        Click("Send");
        Assert.Equal("no reply", Reply().Text);
    }

    [Fact]
    public void SendWithEmptyTextSaysNothingToSend()
    {
        StartPrinter();
        Open();
        Click("Send");
        Assert.Equal("nothing to send", Reply().Text);
    }

    [Fact]
    public void TestPrintReachesThePrinter()
    {
        StartPrinter();
        Open();
        Click("Test print");
        Assert.Equal("sent", Reply().Text);
        WaitFor("TESTLABEL printed");
        Assert.Contains("!PRINT TESTLABEL", received);
    }

    [Fact]
    public void CalibrateGapSucceeds()
    {
        StartPrinter();
        Open();
        Click("Calibrate gap");
        Assert.Equal("Calibration Successful", Reply().Text);
        Assert.Contains("VARIABLE FEED_TYPE GAP", received);
    }

    [Fact]
    public void WriteErrorClosesThePrinter()
    {
        StartPrinter();
        Open();
        StopPrinter();
        Cpl().Text = "!PRINT TESTLABEL";
        Click("Send");
        Assert.NotEqual("sent", Reply().Text);
        Assert.NotEqual("", Reply().Text);
        AssertStatus("/dev/usb/lp0", false);
    }

    public void Dispose()
    {
        form?.Dispose();
        StopPrinter();
    }

    void Open()
    {
        form = new MainForm();
        form.Show();
    }

    void Click(string text) => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    TextBox Cpl() => form.Controls.OfType<TextBox>().Single(t => !t.ReadOnly);

    TextBox Reply() => form.Controls.OfType<TextBox>().Single(t => t.ReadOnly);

    void AssertStatus(string text, bool connected)
    {
        var status = form.Controls.OfType<Label>().Single();
        Assert.Equal(text, status.Text);
        Assert.Equal((connected ? Color.FromArgb(0, 128, 0) : Color.Red).ToArgb(), status.BackColor.ToArgb());
    }

    void StartPrinter()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!System.IO.File.Exists(System.IO.Path.Combine(dir, "stubs", "printer.py")))
            dir = System.IO.Path.GetDirectoryName(dir);
        var start = new System.Diagnostics.ProcessStartInfo("python3", "\"" + System.IO.Path.Combine(dir, "stubs", "printer.py") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        received = new System.Collections.Concurrent.ConcurrentQueue<string>();
        printer = System.Diagnostics.Process.Start(start);
        printer.OutputDataReceived += (_, e) => received.Enqueue(e.Data);
        printer.BeginOutputReadLine();
        WaitFor("/dev/usb/lp0");
    }

    void StopPrinter()
    {
        if (printer == null)
            return;
        kill(printer.Id, 15);
        printer.WaitForExit();
        printer = null;
    }

    void WaitFor(string line)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!received.Contains(line) && DateTime.UtcNow < deadline)
            System.Threading.Thread.Sleep(50);
        Assert.Contains(line, received);
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int kill(int pid, int signal);
}
