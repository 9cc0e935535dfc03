/*
 * Provides a small window that sends CPL text from an editor to a USB printer, shows any reply,
 * and runs feed-type calibration. CplBytes turns text into bytes, one char per byte, decides which
 * commands expect a reply and holds a self-test. MainForm drives UsbPrinter through open, write
 * and read, and records each step via SendLog. At startup Program either runs the --check
 * self-tests, or makes sure the running copy is the one in the install directory, copying itself
 * there when newer and starting that copy before exiting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CplSend;

/// <summary>
/// Helpers for turning editor text into outgoing bytes and for reading replies; Check exercises
/// them and returns 0 on success, 1 on the first mismatch.
/// </summary>
internal static class CplBytes
{
    /// <summary>
    /// Casts each char to one byte, so a string of n chars gives exactly n bytes and line breaks
    /// pass through unchanged; null gives an empty array.
    /// </summary>
    public static byte[] ToSendBytes(string text)
    {
        if (text == null)
            text = "";
        var b = new byte[text.Length];
        for (int k = 0; k < text.Length; k++)
            b[k] = (byte)text[k];
        return b;
    }

    /// <summary>
    /// Ensures the outgoing bytes end in a single carriage return: "!PRINT TESTLABEL" (16 bytes)
    /// becomes 17 bytes ending 0x0D, while the same text already ending in \r stays at 17 instead
    /// of getting a second one. Empty text becomes just the one byte 0x0D.
    /// </summary>
    public static byte[] ToWireBytes(string text)
    {
        byte[] b = ToSendBytes(text);
        if (b.Length != 0 && b[b.Length - 1] == 0x0D)
            return b;
        var o = new byte[b.Length + 1];
        Array.Copy(b, o, b.Length);
        o[b.Length] = 0x0D;
        return o;
    }

    /// <summary>
    /// Returns the reply as text only when every byte is printable ASCII, tab, LF or CR; one other
    /// byte switches the whole reply to dash-separated hex, so {0x41, 0x0A} shows as "A" plus a
    /// newline but {0x41, 0x00} shows as "41-00". Empty input yields an empty string.
    /// </summary>
    public static string FormatReply(byte[] data)
    {
        foreach (byte b in data)
        {
            if (b != 9 && b != 10 && b != 13 && (b < 32 || b > 126))
                return BitConverter.ToString(data);
        }
        var chars = new char[data.Length];
        for (int k = 0; k < data.Length; k++)
            chars[k] = (char)data[k];
        return new string(chars);
    }

    /// <summary>
    /// Runs fixed expectations against the conversion, reply-detection, command-building and
    /// pattern helpers in turn, stopping at the first that fails.
    /// </summary>
    public static int Check()
    {
        byte[] sent = ToSendBytes("! 0 0 0 0\nEND");
        byte[] want = { 0x21, 0x20, 0x30, 0x20, 0x30, 0x20, 0x30, 0x20, 0x30, 0x0A, 0x45, 0x4E, 0x44 };
        if (sent.Length != want.Length)
            return 1;
        for (int k = 0; k < want.Length; k++)
        {
            if (sent[k] != want[k])
                return 1;
        }
        byte[] print = ToWireBytes("!PRINT TESTLABEL");
        if (print.Length != 17 || print[16] != 0x0D)
            return 1;
        if (print[0] != 0x21 || print[15] != 0x4C)
            return 1;
        byte[] printWithCr = ToWireBytes("!PRINT TESTLABEL\r");
        if (printWithCr.Length != 17 || printWithCr[16] != 0x0D)
            return 1;
        // A plain print line must not wait for a reply, while a SHOW query must.
        if (WaitsForReply("!PRINT TESTLABEL"))
            return 1;
        if (!WaitsForReply("!SHOW MODELNUMBER"))
            return 1;
        byte[] cal = CalibrateCommand();
        byte[] wantCalibrate = ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\nV INDEX SETTING CALIBRATE\nEND\n");
        if (cal.Length != wantCalibrate.Length || cal[cal.Length - 1] != 0x0A)
            return 1;
        for (int k = 0; k < wantCalibrate.Length; k++)
        {
            if (cal[k] != wantCalibrate[k])
                return 1;
        }
        if (!HasC3P(new byte[] { 0x43, 0x33, 0x50 }))
            return 1;
        if (HasC3P(new byte[] { 0x43, 0x33, 0x46 }))
            return 1;
        // Compares whole ASCII strings, so the space kept after the feed name and the trailing LF
        // are part of the expected form.
        string gap = System.Text.Encoding.ASCII.GetString(FeedTypeCommand("GAP"));
        string bar = System.Text.Encoding.ASCII.GetString(FeedTypeCommand("BAR"));
        if (gap != "!! 0 0 0 0\n! 0 0 0 0\nVARIABLE FEED_TYPE GAP \nVARIABLE WRITE\nEND\n")
            return 1;
        if (bar != "!! 0 0 0 0\n! 0 0 0 0\nVARIABLE FEED_TYPE BAR \nVARIABLE WRITE\nEND\n")
            return 1;
        return 0;
    }

    /// <summary>
    /// Ends in LF, not CR, because it is written as is without passing through ToWireBytes.
    /// </summary>
    public static byte[] CalibrateCommand()
    {
        return ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\nV INDEX SETTING CALIBRATE\nEND\n");
    }

    /// <summary>
    /// feed is inserted verbatim and followed by a space, e.g. "GAP" gives the line "VARIABLE
    /// FEED_TYPE GAP ".
    /// </summary>
    public static byte[] FeedTypeCommand(string feed)
    {
        return ToSendBytes("!! 0 0 0 0\n! 0 0 0 0\nVARIABLE FEED_TYPE " + feed + " \nVARIABLE WRITE\nEND\n");
    }

    /// <summary>
    /// Tries every start index that still leaves two bytes after it, so arrays shorter than three
    /// bytes return false and a three-byte array is tested only at index 0.
    /// </summary>
    public static bool HasC3P(byte[] data)
    {
        for (int k = 0; k + 2 < data.Length; k++)
        {
            if (data[k] == 0x43 && data[k + 1] == 0x33 && data[k + 2] == 0x50)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lines that get a reply: variables, SHOW queries, status queries and calibration.
    /// Everything else is write-only.
    /// </summary>
    public static bool WaitsForReply(string text)
    {
        if (text == null)
            return false;
        // Matching is a case-insensitive substring search anywhere in the text: "!PRINT TESTLABEL"
        // needs no reply, "!SHOW MODELNUMBER" does through "SHOW ", and any text containing "!D"
        // anywhere counts as a query.
        string up = text.ToUpperInvariant();
        return up.IndexOf("VARIABLE ") >= 0
            || up.IndexOf("SHOW ") >= 0
            || up.IndexOf("!QR") >= 0 || up.IndexOf("!QS") >= 0 || up.IndexOf("!LS") >= 0
            || up.IndexOf("!D") >= 0
            || up.IndexOf("INDEX SETTING CALIBRATE") >= 0;
    }
}

/// <summary>
/// Window with the editor, action buttons, status strip and reply box; it owns one UsbPrinter that
/// is opened on Load, reopened on demand and disposed when the form closes.
/// </summary>
internal sealed class MainForm : Form
{
    readonly Label status = new Label();
    readonly TextBox cpl = new TextBox();
    readonly Button send = new Button();
    readonly Button refresh = new Button();
    readonly Button testPrint = new Button();
    readonly Button gap = new Button();
    readonly Button bar = new Button();
    readonly TextBox reply = new TextBox();
    /// <summary>
    /// Shared by every handler; IsOpen decides whether a send first tries to open it again.
    /// </summary>
    readonly UsbPrinter usb = new UsbPrinter();

    public MainForm()
    {
        Text = "CPL " + Application.ProductVersion;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(780, 460);
        StartPosition = FormStartPosition.CenterScreen;

        status.SetBounds(152, 12, 616, 36);
        status.UseMnemonic = false;
        status.TextAlign = ContentAlignment.MiddleLeft;
        ShowStatus("no Cognitive USB printer", false);

        cpl.SetBounds(152, 52, 616, 180);
        cpl.Multiline = true;
        cpl.ScrollBars = ScrollBars.Both;
        cpl.AcceptsReturn = true;
        cpl.AcceptsTab = true;
        cpl.Font = new Font(FontFamily.GenericMonospace, 10);

        send.SetBounds(152, 240, 88, 28);
        send.Text = "Send";
        send.Click += OnSend;

        refresh.SetBounds(248, 240, 88, 28);
        refresh.Text = "Refresh";
        refresh.Click += OnRefresh;

        testPrint.SetBounds(12, 52, 108, 28);
        testPrint.Text = "Test print";
        testPrint.Click += OnTestPrint;

        gap.SetBounds(12, 88, 128, 28);
        gap.Text = "Calibrate gap";
        gap.Click += (_, _) => RunCalibrate("GAP");

        bar.SetBounds(12, 124, 128, 28);
        bar.Text = "Calibrate bar";
        bar.Click += (_, _) => RunCalibrate("BAR");

        reply.SetBounds(152, 276, 616, 168);
        reply.Multiline = true;
        reply.ReadOnly = true;
        reply.ScrollBars = ScrollBars.Both;
        reply.Font = new Font(FontFamily.GenericMonospace, 10);

        Controls.Add(testPrint);
        Controls.Add(gap);
        Controls.Add(bar);
        Controls.Add(status);
        Controls.Add(cpl);
        Controls.Add(send);
        Controls.Add(refresh);
        Controls.Add(reply);

        Load += (_, _) => TryOpen();
        FormClosed += (_, _) => usb.Dispose();
    }

    /// <summary>
    /// With no printer path found, shows the red not-found state and leaves usb closed. When Find
    /// also reports a message, that message replaces the path in the green status, and the log line
    /// repeats the status text followed by the path. Any exception from lookup or Open is shown in
    /// red and logged rather than thrown.
    /// </summary>
    void TryOpen()
    {
        try
        {
            string err;
            string path = UsbPrinter.Find(out err);
            if (path == null)
            {
                ShowStatus("no Cognitive USB printer", false);
                SendLog.Line("open none");
                return;
            }
            usb.Open(path);
            ShowStatus(string.IsNullOrEmpty(err) ? path : err, true);
            SendLog.Line("open " + status.Text + " " + path);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
            SendLog.Line("open error " + ex.Message);
        }
    }

    /// <summary>
    /// Text is always white; only the background tells the state, green when connected and red
    /// otherwise.
    /// </summary>
    void ShowStatus(string text, bool connected)
    {
        status.Text = text;
        status.ForeColor = Color.White;
        status.BackColor = connected ? Color.FromArgb(0, 128, 0) : Color.Red;
    }

    /// <summary>
    /// Closes before reopening so the old handle is released and Find runs again.
    /// </summary>
    void OnRefresh(object sender, EventArgs e)
    {
        SendLog.Line("refresh");
        usb.Close();
        TryOpen();
    }

    void RunCalibrate(string feed)
    {
        // The editor shows the equivalent CRLF text, but what gets written are the bytes from
        // FeedTypeCommand and CalibrateCommand, feed type first, then calibration.
        cpl.Text = "!! 0 0 0 0\r\n! 0 0 0 0\r\nVARIABLE FEED_TYPE " + feed + " \r\nVARIABLE WRITE\r\nEND\r\n\r\n!! 0 0 0 0\r\n! 0 0 0 0\r\nV INDEX SETTING CALIBRATE\r\nEND";
        // Buttons stay disabled until finally, including on the early return when no printer can
        // be opened.
        send.Enabled = false;
        testPrint.Enabled = false;
        gap.Enabled = false;
        bar.Enabled = false;
        UseWaitCursor = true;
        try
        {
            if (!usb.IsOpen)
                TryOpen();
            if (!usb.IsOpen)
                return;
            byte[] feedWire = CplBytes.FeedTypeCommand(feed);
            SendLog.Line("write " + feedWire.Length + " " + BitConverter.ToString(feedWire));
            usb.Write(feedWire);
            byte[] wire = CplBytes.CalibrateCommand();
            SendLog.Line("write " + wire.Length + " " + BitConverter.ToString(wire));
            usb.Write(wire);
            // Chunks accumulate so a pattern split across two reads is still found; empty reads
            // are skipped and the loop keeps going until the 60-second deadline.
            var seen = new System.Collections.Generic.List<byte>();
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                byte[] chunk = usb.Read();
                if (chunk.Length == 0)
                    continue;
                seen.AddRange(chunk);
                SendLog.Line("read " + chunk.Length + " " + BitConverter.ToString(chunk));
                if (CplBytes.HasC3P(seen.ToArray()))
                {
                    reply.Text = "Calibration Successful";
                    return;
                }
            }
            // Reached only when the deadline passes with no match.
            SendLog.Line("calibrate no C3P");
            reply.Text = "Calibration Failed";
        }
        catch (Exception ex)
        {
            reply.Text = ex.Message;
            SendLog.Line("send error " + ex.Message);
            // A failure closes the handle and turns the status red while keeping its text, so the
            // next action tries to reopen.
            usb.Close();
            ShowStatus(status.Text, false);
        }
        finally
        {
            UseWaitCursor = false;
            send.Enabled = true;
            testPrint.Enabled = true;
            gap.Enabled = true;
            bar.Enabled = true;
        }
    }

    void OnTestPrint(object sender, EventArgs e)
    {
        // Goes through the normal send path; the text contains no reply keyword ("!L" is not
        // "!LS"), so it reports "sent" without reading.
        cpl.Text = "!PRINT TESTLABEL\r!L";
        OnSend(sender, e);
    }

    void OnSend(object sender, EventArgs e)
    {
        send.Enabled = false;
        testPrint.Enabled = false;
        gap.Enabled = false;
        bar.Enabled = false;
        try
        {
            if (!usb.IsOpen)
                TryOpen();
            if (!usb.IsOpen)
                return;
            // An empty editor is rejected before any write; whitespace alone is still sent.
            if (cpl.Text.Length == 0)
            {
                reply.Text = "nothing to send";
                return;
            }
            byte[] wire = CplBytes.ToWireBytes(cpl.Text);
            SendLog.Line("write " + wire.Length + " " + BitConverter.ToString(wire));
            usb.Write(wire);
            // The reply decision uses the editor text, not the wire bytes, so the added CR has no
            // effect on it.
            if (!CplBytes.WaitsForReply(cpl.Text))
            {
                SendLog.Line("print sent");
                reply.Text = "sent";
                return;
            }
            // Only one Read is made; zero bytes are shown as "no reply".
            byte[] data = usb.Read();
            SendLog.Line(data.Length == 0 ? "read 0" : "read " + data.Length + " " + BitConverter.ToString(data));
            reply.Text = data.Length == 0 ? "no reply" : CplBytes.FormatReply(data);
        }
        catch (Exception ex)
        {
            reply.Text = ex.Message;
            SendLog.Line("send error " + ex.Message);
            usb.Close();
            ShowStatus(status.Text, false);
        }
        finally
        {
            send.Enabled = true;
            testPrint.Enabled = true;
            gap.Enabled = true;
            bar.Enabled = true;
        }
    }
}

/// <summary>
/// Appends one timestamped line per call to cplsend.log in the install directory, creating the
/// directory each time; any failure is swallowed so logging never interrupts the window.
/// </summary>
internal static class SendLog
{
    public static void Line(string text)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Program.InstallDir);
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(Program.InstallDir, "cplsend.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + "\r\n");
        }
        catch
        {
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Windows uses a fixed folder at the drive root; other platforms use a folder under local
    /// application data.
    /// </summary>
    public static readonly string InstallDir = Environment.OSVersion.Platform == PlatformID.Win32NT
        ? "C:\\Technician App"
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Technician App");

    [STAThread]
    static int Main(string[] args)
    {
        // Runs the byte, USB and install self-tests in order and returns the first nonzero code,
        // or 0 when all pass; no window is shown in this mode.
        if (args.Length == 1 && args[0] == "--check")
        {
            int code = CplBytes.Check();
            if (code != 0)
                return code;
            int usb = UsbPrinter.Check();
            if (usb != 0)
                return usb;
            return InstallCheck();
        }
        // false means this process has handed off to the installed copy or given up, so it exits
        // with 0 without a window.
        if (!InstallOrHandOff())
            return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }

    /// <summary>
    /// Only a greater version replaces the installed file.
    /// </summary>
    static int InstallCheck()
    {
        // Covers newer (replace), older (keep), nothing installed (replace) and equal (keep).
        if (!ReplaceInstall(new Version(0, 0, 0, 12), new Version(0, 0, 0, 11)))
            return 1;
        if (ReplaceInstall(new Version(0, 0, 0, 9), new Version(0, 0, 0, 11)))
            return 1;
        if (!ReplaceInstall(new Version(0, 0, 0, 11), null))
            return 1;
        if (ReplaceInstall(new Version(0, 0, 0, 11), new Version(0, 0, 0, 11)))
            return 1;
        return 0;
    }

    public static bool ReplaceInstall(Version mine, Version installed)
    {
        // A null installed version, which also results from a missing file or an unparsable file
        // version, always means install.
        return installed == null || mine > installed;
    }

    static bool InstallOrHandOff()
    {
        // Returns true only when the window should run in this process.
        System.IO.Directory.CreateDirectory(InstallDir);
        string installed = System.IO.Path.Combine(InstallDir, "CplSend.exe");
        string current = Application.ExecutablePath;
        // With no known executable path no install is attempted and the window runs as is.
        if (string.IsNullOrEmpty(current))
            return true;
        // Running as the installed copy: every other .exe in the install directory is deleted,
        // files that can't be removed are skipped, and the window runs.
        if (string.Equals(System.IO.Path.GetFullPath(current), System.IO.Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string path in System.IO.Directory.GetFiles(InstallDir, "*.exe"))
            {
                if (!string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
            return true;
        }
        Version mine = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        Version installedVersion = null;
        // If FileVersion can't be parsed, TryParse leaves installedVersion null, which
        // ReplaceInstall treats as nothing installed.
        if (System.IO.File.Exists(installed))
            Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(installed).FileVersion, out installedVersion);
        if (ReplaceInstall(mine, installedVersion))
        {
            try
            {
                // Only an IOException is caught here; it shows a prompt and ends this process
                // without starting anything.
                System.IO.File.Copy(current, installed, true);
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show("Close the Technician App that is already open, then open this file again.");
                return false;
            }
        }
        // The installed copy is started whether or not it was just replaced, and this process then
        // exits.
        System.Diagnostics.Process.Start(installed);
        return false;
    }
}
