/*
 * Start-up checks. One test launches its own helper while a listener already holds port 9100,
 * expects its status to turn to Error, and then closes that instance. The other checks the shared
 * helper's hidden form, its tray icon and menu, and its log once it is listening.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("1 start on a taken port")]
public class PortTakenTests
{
    [Fact]
    public void StatusTurnsErrorWhenPort9100IsTaken()
    {
        // Binding every address occupies port 9100 for any local address the helper might use.
        var holder = new TcpListener(IPAddress.Any, 9100);
        holder.Start();
        try
        {
            Thread ui;
            BillbookPrintHelper app = App.Start(out ui);
            var status = App.Field<ToolStripMenuItem>(app, "statusItem");
            // Waits 20 seconds, longer than the usual 15, to leave time for the helper's retries
            // to run out.
            Assert.True(App.Within(20, () => status.Text == "Status: Error"));
            Assert.Equal("BillBook Printer Helper - Error", App.Field<NotifyIcon>(app, "trayIcon").Text);
            Assert.Contains("Max retries reached", File.ReadAllText(Path.Combine(App.Settings, "log.txt")));
            // Closing on the UI thread ends the message loop so the thread finishes. This instance
            // must be gone before Shared starts, because Start picks the first open helper form.
            app.Invoke(new MethodInvoker(app.Close));
            Assert.True(ui.Join(10000));
        }
        finally
        {
            // Releases the port even when an assertion fails, so the shared helper can bind it.
            holder.Stop();
        }
    }
}

[Collection("2 running helper")]
public class StartTests
{
    [Fact]
    public void StartHidesTheFormShowsTheTrayMenuAndServesPort9100()
    {
        BillbookPrintHelper app = App.Shared;
        // Opacity 0 and no taskbar entry keep the form unseen while its handle still serves
        // Invoke.
        Assert.Equal(0, app.Opacity);
        Assert.False(app.ShowInTaskbar);
        var icon = App.Field<NotifyIcon>(app, "trayIcon");
        Assert.True(icon.Visible);
        Assert.Equal("BillBook Printer Helper - Active (Port 9100)", icon.Text);
        Assert.Equal("Status: Active (Port 9100)", App.Field<ToolStripMenuItem>(app, "statusItem").Text);
        // Separators are skipped, but the order and the exact texts of all items must match.
        Assert.Equal(new[]
        {
            "BillBook Printer Helper v0.2", "Status: Active (Port 9100)", "View Connected Printers", "Open BillBook POS",
            "Manage Allowed Websites", "Start with Windows", "Show Tray Notifications", "Exit",
        }, App.Field<ContextMenuStrip>(app, "trayMenu").Items.Cast<ToolStripItem>().Where(i => !(i is ToolStripSeparator)).Select(i => i.Text));
        Assert.Contains("Server is actively listening on port 9100", File.ReadAllText(Path.Combine(App.Settings, "log.txt")));
    }
}
