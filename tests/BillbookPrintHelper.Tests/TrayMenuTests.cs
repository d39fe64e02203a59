/*
 * Drives the shared helper's tray menu. Each test clicks an item, which returns at once, waits for
 * the window or state change it causes, and checks the matching file or registry value. Message
 * boxes are found by caption, read and closed on the UI thread. The Start with Windows and
 * notification tests switch their option on and then off, so the helper ends in the state it
 * started in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("2 running helper")]
public class TrayMenuTests
{
    private readonly BillbookPrintHelper app = App.Shared;

    // Mono's MessageBox window keeps its text in this field.
    private string ReadAndCloseMessageBox(string caption)
    {
        // The caption picks the box out from the other open forms, such as the hidden helper form.
        Form box = App.OpenForm<Form>(app, f => f.Text == caption);
        Assert.NotNull(box);
        // Reads and closes in one Invoke, so the box is gone before the next click.
        return App.OnUi(box, () => { string text = App.Field<string>(box, "msgbox_text"); box.Close(); return text; });
    }

    [Fact]
    public void ViewConnectedPrintersAndDoubleClickListThePrintersAndSumatraPdf()
    {
        App.Click(app, "View Connected Printers");
        string text = ReadAndCloseMessageBox("BillBook - Connected Printers");
        Assert.StartsWith("Installed Printers:", text);
        // Expects a numbered line such as "\n2. PDF\n"; \r? accepts either line ending.
        Assert.Matches(@"\n\d+\. PDF\r?\n", text);
        Assert.EndsWith("SumatraPDF: Ready" + Environment.NewLine, text);

        var icon = App.Field<NotifyIcon>(app, "trayIcon");
        // NotifyIcon.OnDoubleClick is protected, so it is invoked by reflection. It is posted with
        // BeginInvoke because the box it opens is modal, and it must show the same text as the
        // menu item does.
        app.BeginInvoke(new Action(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty })));
        Assert.Equal(text, ReadAndCloseMessageBox("BillBook - Connected Printers"));
    }

    [Fact]
    public void ManageAllowedWebsitesMovesAllowedToBlockedAndUnblocks()
    {
        string allowedFile = Path.Combine(App.Settings, "allowed_origins.txt");
        string blockedFile = Path.Combine(App.Settings, "blocked_origins.txt");
        // Written to disk before the form opens, so the form has to load its lists from the file.
        File.AppendAllText(allowedFile, "https://moved.example" + Environment.NewLine);

        App.Click(app, "Manage Allowed Websites");
        AllowedWebsitesForm form = App.OpenForm<AllowedWebsitesForm>(app);
        Assert.NotNull(form);
        var allowed = App.Field<ListBox>(form, "lstAllowed");
        var blocked = App.Field<ListBox>(form, "lstBlocked");
        // All steps run in one Invoke. The file checks right after each click show that the
        // buttons save at once.
        App.OnUi(form, () =>
        {
            allowed.SelectedItem = "https://moved.example";
            App.Find<Button>(form, "Remove / Block").PerformClick();
            Assert.DoesNotContain("https://moved.example", allowed.Items.Cast<string>());
            Assert.Contains("https://moved.example", blocked.Items.Cast<string>());
            Assert.DoesNotContain("https://moved.example", File.ReadAllText(allowedFile));
            Assert.Contains("https://moved.example", File.ReadAllText(blockedFile));

            // Selects the second tab before the blocked list is used.
            App.Find<TabControl>(form, null).SelectedIndex = 1;
            blocked.SelectedItem = "https://moved.example";
            App.Find<Button>(form, "Unblock / Remove").PerformClick();
            Assert.DoesNotContain("https://moved.example", blocked.Items.Cast<string>());
            Assert.DoesNotContain("https://moved.example", File.ReadAllText(blockedFile));
            // Closes the dialog so that a later OpenForm does not find it.
            App.Find<Button>(form, "Close").PerformClick();
            return 0;
        });
    }

    [Fact]
    public void StartWithWindowsWritesAndDeletesTheRunValue()
    {
        ToolStripMenuItem item = App.MenuItem(app, "Start with Windows");
        Assert.False(item.Checked);
        App.Click(app, "Start with Windows");
        Assert.True(App.Within(10, () => item.Checked));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
        {
            // The helper runs in this process, so its Application.ExecutablePath is the same as
            // the test's.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("BillBookPrinterHelper"));
        }
        // IsAutoStartEnabled is called through reflection on the UI thread, and its bool comes
        // back boxed.
        Assert.True((bool)App.OnUi(app, () => App.Call(app, "IsAutoStartEnabled")));

        App.Click(app, "Start with Windows");
        Assert.True(App.Within(10, () => !item.Checked));
        Assert.False((bool)App.OnUi(app, () => App.Call(app, "IsAutoStartEnabled")));
    }

    private Form PrintAndFindBalloon()
    {
        App.Print("PDF", "/invoice.pdf");
        // Print returns only after the helper replies, so the balloon form must already be open at
        // that point; with notifications off, null is expected.
        return App.OnUi(app, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Invoice sent to PDF"));
    }

    [Fact]
    public void ShowTrayNotificationsIsSavedReadBackAtStartAndGatesThePrintBalloon()
    {
        ToolStripMenuItem item = App.MenuItem(app, "Show Tray Notifications");
        string file = Path.Combine(App.Settings, "notifications.txt");
        Assert.False(item.Checked);
        App.Click(app, "Show Tray Notifications");
        Assert.True(App.Within(10, () => item.Checked));
        Assert.Equal("1", File.ReadAllText(file));
        Form balloon = PrintAndFindBalloon();
        Assert.NotNull(balloon);
        App.OnUi(balloon, () => { balloon.Close(); return 0; });
        // Re-reads notifications.txt as at start-up; "1" must turn the flag on and "0" must turn
        // it off.
        App.OnUi(app, () => App.Call(app, "LoadNotificationSettings"));
        Assert.True(App.Field<bool>(app, "enableNotifications"));

        App.Click(app, "Show Tray Notifications");
        Assert.True(App.Within(10, () => !item.Checked));
        Assert.Equal("0", File.ReadAllText(file));
        Assert.Null(PrintAndFindBalloon());
        App.OnUi(app, () => App.Call(app, "LoadNotificationSettings"));
        Assert.False(App.Field<bool>(app, "enableNotifications"));
    }
}

/// <summary>
/// Sorts last by name; after Exit, the shared helper no longer runs for any test.
/// </summary>
[Collection("3 exit")]
public class ExitTests
{
    [Fact]
    public void ExitHidesTheIconStopsTheServerAndEndsTheProgram()
    {
        BillbookPrintHelper app = App.Shared;
        var icon = App.Field<NotifyIcon>(app, "trayIcon");
        App.Click(app, "Exit");
        Assert.True(App.SharedUi.Join(10000));
        Assert.False(icon.Visible);
        // The failed connection shows that nothing listens on port 9100 any longer.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9100));
    }
}
