/*
 * Runs a hidden Windows Forms tray application that listens on TCP port 9100 for plain HTTP
 * requests from local processes and prints PDFs on installed printers. The constructor loads
 * settings, locates or downloads the SumatraPDF viewer, builds the tray menu and starts
 * StartServer on a background thread, and each accepted connection goes to HandleClient on the
 * thread pool. HandleClient parses the request by hand and passes it through
 * CheckOriginPermission, which may block on a modal prompt marshalled to the UI thread. It then
 * routes the request to the printer list, the status reply or HandlePrint, which downloads the PDF
 * to a temp file and lets TryPrint walk through up to five print methods in order. The origin
 * allow and block lists are static, shared between the UI and worker threads under settingsLock,
 * and persisted as text files under the local application data folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The form itself stays invisible and exists to own the message loop, the tray icon and a window
/// handle that worker threads use through Invoke and BeginInvoke to reach UI code.
/// </summary>
internal class BillbookPrintHelper : Form
{
    /// <summary>
    /// Fixed listening port, shown in the tray text and status item once the listener is up;
    /// StartServer gives up after its retries if the port cannot be bound.
    /// </summary>
    private static readonly int Port = 9100;
    /// <summary>
    /// Full path of the PDF viewer executable; stays empty when SetupSumatraPDF neither finds nor
    /// downloads it, and TryPrint then skips its first method.
    /// </summary>
    private static string sumatraPath = "";
    /// <summary>
    /// Assigned by StartServer on the worker thread and stopped by OnExit on the UI thread, which
    /// makes the blocked AcceptTcpClient call throw.
    /// </summary>
    private static TcpListener listener = null;
    /// <summary>
    /// Accept-loop flag, set true after a successful bind; when AcceptTcpClient throws, the loop
    /// ends only if this is false.
    /// </summary>
    private static bool isListening = false;

    private NotifyIcon trayIcon;
    private ContextMenuStrip trayMenu;

    /// <summary>
    /// Win32 spooler entry points used only by SendBytesToPrinter; the ANSI variants take the
    /// printer name and the DOCINFOA strings as single-byte strings.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool StartDocPrinter(IntPtr hPrinter, int level, ref DOCINFOA di);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    public static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    public static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    public static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Managed mirror of the native DOC_INFO_1A structure passed to StartDocPrinter at level 1; the
    /// field order and LPStr marshalling must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
        /// <summary>
        /// Left null by SendBytesToPrinter, so the job goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
        /// <summary>
        /// The value RAW tells the spooler to pass the bytes to the device without driver
        /// rendering.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string pDatatype;
    }

    /// <summary>
    /// Appends one timestamped line per call to log.txt in the per-user LocalApplicationData
    /// folder, creating the folder first if needed. Every failure is swallowed, so logging from any
    /// thread never interrupts the startup or request path that called it.
    /// </summary>
    internal static void Log(string message)
    {
        try
        {
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BillBookPrinterHelper");
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            string logFile = Path.Combine(logDir, "log.txt");
            File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded apartment, which also covers the
    /// modal dialogs and shell calls made on it.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        bool createdNew;
        // The named mutex is created already owned; createdNew comes back false when another
        // instance in the same session already created it, and this process then only shows a
        // message and returns.
        using (var mutex = new Mutex(true, "BillBookPrinterHelper_SingleInstance", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show("BillBook Printer Helper is already running.\nCheck the system tray (near the clock).",
                    "BillBook Printer Helper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until Application.Exit; leaving the using block afterwards disposes the mutex
            // so a later launch can start.
            Application.Run(new BillbookPrintHelper());
        }
    }

    /// <summary>
    /// Order matters here: settings are loaded before the menu items read enableNotifications and
    /// the auto-start state, and the server thread starts last because StartServer updates trayIcon
    /// and statusItem, which must already exist.
    /// </summary>
    public BillbookPrintHelper()
    {
        // Hidden form - won't show in taskbar
        this.WindowState = FormWindowState.Minimized;
        // These settings keep the form off the taskbar and invisible even though Application.Run
        // shows it, while it still gets a window handle for cross-thread calls.
        this.ShowInTaskbar = false;
        this.FormBorderStyle = FormBorderStyle.None;
        this.Opacity = 0;
        this.Size = new Size(1, 1);

        // Load notification settings
        LoadNotificationSettings();
        // LoadOriginSettings also fixes the file paths that SaveOriginSettings writes to. The
        // viewer lookup that follows runs synchronously on the UI thread, so a needed download
        // completes or fails before the tray icon appears.
        LoadOriginSettings();

        // SumatraPDF setup
        SetupSumatraPDF();

        // ── System Tray ──
        trayMenu = new ContextMenuStrip();
        trayMenu.Renderer = new ToolStripProfessionalRenderer();
        var title = new ToolStripLabel("BillBook Printer Helper v0.2");
        title.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(0, 122, 204);
        trayMenu.Items.Add(title);

        trayMenu.Items.Add(new ToolStripSeparator());

        // Status
        statusItem = new ToolStripMenuItem("Starting...");
        // Display-only item; UpdateStatus later replaces its text and changes its dot from orange
        // to green or red.
        statusItem.Enabled = false;
        statusItem.Image = CreateCircleIcon(Color.Orange, 12);
        trayMenu.Items.Add(statusItem);

        trayMenu.Items.Add(new ToolStripSeparator());

        var viewPrinters = new ToolStripMenuItem("View Connected Printers");
        viewPrinters.Click += new EventHandler(OnViewPrinters);
        trayMenu.Items.Add(viewPrinters);

        var openBillBook = new ToolStripMenuItem("Open BillBook POS");
        openBillBook.Click += new EventHandler(OnOpenBillBook);
        trayMenu.Items.Add(openBillBook);

        allowedWebsitesItem = new ToolStripMenuItem("Manage Allowed Websites");
        allowedWebsitesItem.Click += new EventHandler(OnManageAllowedWebsites);
        trayMenu.Items.Add(allowedWebsitesItem);

        trayMenu.Items.Add(new ToolStripSeparator());

        autoStartItem = new ToolStripMenuItem("Start with Windows");
        // Checked when IsAutoStartEnabled finds either the Run registry value or the startup
        // shortcut.
        autoStartItem.Checked = IsAutoStartEnabled();
        autoStartItem.Click += new EventHandler(OnToggleAutoStart);
        trayMenu.Items.Add(autoStartItem);

        notificationsItem = new ToolStripMenuItem("Show Tray Notifications");
        // Uses the value just loaded from notifications.txt, which is off unless the file says
        // otherwise.
        notificationsItem.Checked = enableNotifications;
        notificationsItem.Click += new EventHandler(OnToggleNotifications);
        trayMenu.Items.Add(notificationsItem);

        trayMenu.Items.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += new EventHandler(OnExit);
        trayMenu.Items.Add(exitItem);

        trayIcon = new NotifyIcon();
        trayIcon.Text = "BillBook Printer Helper - Starting...";
        // Orange marks the starting state; CreateTrayIcon draws a red dot for any color other than
        // the active green.
        trayIcon.Icon = CreateTrayIcon(Color.Orange);
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.Visible = true;
        trayIcon.DoubleClick += new EventHandler(OnTrayDoubleClick);

        // A background thread, so it does not keep the process alive after Application.Exit.
        new Thread(StartServer) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Draws a 16x16 printer glyph: the body in the given color, white paper above and below, two
    /// gray text lines, and a status dot that is lime only when color equals the active green (76,
    /// 175, 80) used by UpdateStatus and red otherwise, including for the orange starting state.
    /// </summary>
    private Icon CreateTrayIcon(Color color)
    {
        // Printer icon that works at 16x16 in system tray
        Bitmap bitmap = new Bitmap(16, 16);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (SolidBrush bodyBrush = new SolidBrush(color))
            {
                g.FillRectangle(bodyBrush, 1, 5, 14, 7);
            }
            using (SolidBrush paperBrush = new SolidBrush(Color.White))
            {
                g.FillRectangle(paperBrush, 4, 1, 8, 5);
                g.FillRectangle(paperBrush, 4, 10, 8, 5);
            }
            using (Pen linePen = new Pen(Color.Gray, 1))
            {
                g.DrawLine(linePen, 5, 11, 10, 11);
                g.DrawLine(linePen, 5, 13, 9, 13);
            }
            using (SolidBrush dotBrush = new SolidBrush(color == Color.FromArgb(76, 175, 80) ? Color.Lime : Color.Red))
            {
                g.FillEllipse(dotBrush, 11, 7, 3, 3);
            }
        }

        IntPtr hIcon = bitmap.GetHicon();
        return Icon.FromHandle(hIcon);
    }

    /// <summary>
    /// Filled circle inset by one pixel on each side; for example size 12 gives a 10x10 disk drawn
    /// at (1, 1), used as the status menu item's image.
    /// </summary>
    private Image CreateCircleIcon(Color color, int size)
    {
        Bitmap bitmap = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillEllipse(brush, 1, 1, size - 2, size - 2);
            }
        }
        return bitmap;
    }

    private ToolStripMenuItem statusItem;
    private ToolStripMenuItem autoStartItem;
    private ToolStripMenuItem allowedWebsitesItem;
    private ToolStripMenuItem notificationsItem;

    /// <summary>
    /// Callable from the server thread: off the UI thread it re-posts itself with BeginInvoke and
    /// returns at once, so StartServer does not wait for the UI. On the UI thread it switches the
    /// tray icon, tooltip and status item between the active state with the port number and the red
    /// error state.
    /// </summary>
    private void UpdateStatus(bool active)
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Action<bool>(UpdateStatus), active);
            return;
        }

        if (active)
        {
            Color activeColor = Color.FromArgb(76, 175, 80);
            trayIcon.Icon = CreateTrayIcon(activeColor);
            trayIcon.Text = $"BillBook Printer Helper - Active (Port {Port})";
            statusItem.Text = $"Status: Active (Port {Port})";
            statusItem.Image = CreateCircleIcon(activeColor, 12);
        }
        else
        {
            trayIcon.Icon = CreateTrayIcon(Color.Red);
            trayIcon.Text = "BillBook Printer Helper - Error";
            statusItem.Text = "Status: Error";
            statusItem.Image = CreateCircleIcon(Color.Red, 12);
        }
    }

    /// <summary>
    /// Builds a numbered list of installed printer names, one per line as 1. name, 2. name and so
    /// on, plus whether a viewer path was found, and shows it in a message box; the tray
    /// double-click reuses this handler.
    /// </summary>
    private void OnViewPrinters(object sender, EventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Installed Printers:");
        sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
        int i = 1;
        foreach (string p in PrinterSettings.InstalledPrinters)
        {
            sb.AppendLine($"{i}. {p}");
            i++;
        }
        sb.AppendLine("\nSumatraPDF: " + (string.IsNullOrEmpty(sumatraPath) ? "Not found" : "Ready"));

        MessageBox.Show(sb.ToString(), "BillBook - Connected Printers", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnOpenBillBook(object sender, EventArgs e)
    {
        try
        {
            // Process.Start with an address string hands it to the shell's default handler; any
            // failure is ignored.
            System.Diagnostics.Process.Start("https://pos-portal.example");
        }
        catch { }
    }

    private void OnManageAllowedWebsites(object sender, EventArgs e)
    {
        // Shown modally; the dialog is disposed when it closes.
        using (var form = new AllowedWebsitesForm())
        {
            form.ShowDialog();
        }
    }

    /// <summary>
    /// Treats the menu item's checked state as the current setting and flips it. These balloons go
    /// straight to trayIcon, so they appear even when notifications are switched off for
    /// ShowBalloon.
    /// </summary>
    private void OnToggleAutoStart(object sender, EventArgs e)
    {
        if (autoStartItem.Checked)
        {
            DisableAutoStart();
            autoStartItem.Checked = false;
            trayIcon.ShowBalloonTip(2000, "BillBook Printer Helper",
                "Auto-start disabled. Helper will not start with Windows.", ToolTipIcon.Info);
        }
        else
        {
            EnableAutoStart();
            autoStartItem.Checked = true;
            trayIcon.ShowBalloonTip(2000, "BillBook Printer Helper",
                "Auto-start enabled. Helper will start automatically with Windows.", ToolTipIcon.Info);
        }
    }

    private void OnTrayDoubleClick(object sender, EventArgs e)
    {
        OnViewPrinters(sender, e);
    }

    /// <summary>
    /// Hides the icon first so it does not linger in the tray, then stops the listener, which makes
    /// the server's blocked accept call throw before the application exits.
    /// </summary>
    private void OnExit(object sender, EventArgs e)
    {
        trayIcon.Visible = false;
        if (listener != null)
        {
            try { listener.Stop(); } catch { }
        }
        Application.Exit();
    }

    /// <summary>
    /// Also hides the tray icon when the form closes by any other route.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        trayIcon.Visible = false;
        base.OnFormClosing(e);
    }

    // ── Auto-Start with Windows ──

    private static string StartupShortcutPath
    {
        // Shortcut in the current user's Startup folder; created only as the fallback auto-start
        // mechanism, and also checked by IsAutoStartEnabled.
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "BillBook Printer Helper.lnk");
        }
    }

    /// <summary>
    /// Reports enabled when either the per-user Run value exists or the Startup shortcut file
    /// exists; a registry error is ignored and only the shortcut is checked.
    /// </summary>
    private bool IsAutoStartEnabled()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
            {
                if (key != null)
                {
                    var val = key.GetValue("BillBookPrinterHelper");
                    if (val != null) return true;
                }
            }
        }
        catch { }

        return File.Exists(StartupShortcutPath);
    }

    /// <summary>
    /// Writes the quoted executable path into the per-user Run key so paths with spaces stay one
    /// command. If that throws, it writes a temporary VBScript that creates the Startup shortcut,
    /// runs it with wscript, waits up to 5 seconds and deletes the script.
    /// </summary>
    private void EnableAutoStart()
    {
        try
        {
            string exePath = Application.ExecutablePath;
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key != null)
                {
                    key.SetValue("BillBookPrinterHelper", $"\"{exePath}\"");
                }
            }
        }
        catch
        {
            // Fallback: create .lnk shortcut using VBScript
            try
            {
                string vbsScript = Path.Combine(Path.GetTempPath(), "create_shortcut.vbs");
                // The shortcut and executable paths are embedded inside VBScript double-quoted
                // strings, and the final lnk.Save writes the .lnk file.
                string script = $@"Set WshShell = WScript.CreateObject(""WScript.Shell"")
Set lnk = WshShell.CreateShortcut(""{StartupShortcutPath}"")
lnk.TargetPath = ""{Application.ExecutablePath}""
lnk.WorkingDirectory = ""{Path.GetDirectoryName(Application.ExecutablePath)}""
lnk.Description = ""BillBook Printer Helper""
lnk.Save";
                File.WriteAllText(vbsScript, script);
                var proc = System.Diagnostics.Process.Start("wscript.exe", $"\"{vbsScript}\"");
                // A timeout only ends the wait; the script file is deleted either way.
                if (proc != null) proc.WaitForExit(5000);
                try { File.Delete(vbsScript); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// Removes both the Run value and the Startup shortcut, each in its own try, so auto-start ends
    /// whichever mechanism set it; DeleteValue with false does not throw when the value is missing.
    /// </summary>
    private void DisableAutoStart()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key != null)
                {
                    key.DeleteValue("BillBookPrinterHelper", false);
                }
            }
        }
        catch { }

        try
        {
            if (File.Exists(StartupShortcutPath))
            {
                File.Delete(StartupShortcutPath);
            }
        }
        catch { }
    }

    // ── Tray Notifications ──

    private void LoadNotificationSettings()
    {
        // Notifications are on only when notifications.txt exists and its trimmed text is exactly
        // 1; a missing file, any other text or a read error leaves them off.
        try
        {
            string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BillBookPrinterHelper");
            string settingsFile = Path.Combine(settingsDir, "notifications.txt");
            if (File.Exists(settingsFile))
            {
                string content = File.ReadAllText(settingsFile).Trim();
                enableNotifications = (content == "1");
            }
            else
            {
                enableNotifications = false;
            }
        }
        catch
        {
            enableNotifications = false;
        }
    }

    /// <summary>
    /// Writes 1 or 0, matching what LoadNotificationSettings accepts; write errors are ignored, so
    /// the choice may last only for this session.
    /// </summary>
    private void SaveNotificationSettings()
    {
        try
        {
            string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BillBookPrinterHelper");
            if (!Directory.Exists(settingsDir))
            {
                Directory.CreateDirectory(settingsDir);
            }
            string settingsFile = Path.Combine(settingsDir, "notifications.txt");
            File.WriteAllText(settingsFile, enableNotifications ? "1" : "0");
        }
        catch { }
    }

    /// <summary>
    /// Only affects balloons sent through ShowBalloon.
    /// </summary>
    private void OnToggleNotifications(object sender, EventArgs e)
    {
        enableNotifications = !enableNotifications;
        notificationsItem.Checked = enableNotifications;
        SaveNotificationSettings();
    }

    // ── Allow list / Block list ──

    internal static List<string> allowedOrigins = new List<string>();
    /// <summary>
    /// Both lists hold origin strings as stored; worker threads read them in CheckOriginPermission
    /// and the UI thread changes them, so every access in this class goes through settingsLock.
    /// </summary>
    internal static List<string> blockedOrigins = new List<string>();
    private static readonly object settingsLock = new object();
    /// <summary>
    /// Set by LoadOriginSettings; SaveOriginSettings relies on this folder and the two file paths
    /// below having been set first, otherwise its directory and write calls throw and the save is
    /// silently skipped.
    /// </summary>
    private static string settingsDir = "";
    private static string allowedFilePath = "";
    private static string blockedFilePath = "";
    /// <summary>
    /// Off by default; LoadNotificationSettings sets it from disk in the constructor.
    /// </summary>
    private static bool enableNotifications = false;

    /// <summary>
    /// Rebuilds both lists from allowed_origins.txt and blocked_origins.txt, one origin per line:
    /// lines are trimmed, blank ones skipped and duplicates dropped, so lines ' a ' and 'a' yield
    /// one entry. A missing file leaves its list empty, and an error partway leaves whatever had
    /// been loaded so far.
    /// </summary>
    public static void LoadOriginSettings()
    {
        lock (settingsLock)
        {
            try
            {
                settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BillBookPrinterHelper");
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                allowedFilePath = Path.Combine(settingsDir, "allowed_origins.txt");
                blockedFilePath = Path.Combine(settingsDir, "blocked_origins.txt");

                // Load Allowed
                allowedOrigins.Clear();
                if (File.Exists(allowedFilePath))
                {
                    string[] lines = File.ReadAllLines(allowedFilePath);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();
                        if (!string.IsNullOrEmpty(trimmed) && !allowedOrigins.Contains(trimmed))
                        {
                            allowedOrigins.Add(trimmed);
                        }
                    }
                }

                // Load Blocked
                blockedOrigins.Clear();
                if (File.Exists(blockedFilePath))
                {
                    string[] lines = File.ReadAllLines(blockedFilePath);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();
                        if (!string.IsNullOrEmpty(trimmed) && !blockedOrigins.Contains(trimmed))
                        {
                            blockedOrigins.Add(trimmed);
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Overwrites both files with the current lists. It takes settingsLock itself;
    /// RequestPermissionFromUser calls it while already holding the lock, which works because a C#
    /// lock is reentrant for the same thread.
    /// </summary>
    public static void SaveOriginSettings()
    {
        lock (settingsLock)
        {
            try
            {
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }
                File.WriteAllLines(allowedFilePath, allowedOrigins.ToArray());
                File.WriteAllLines(blockedFilePath, blockedOrigins.ToArray());
            }
            catch { }
        }
    }

    private bool CheckOriginPermission(string origin)
    {
        if (string.IsNullOrEmpty(origin))
        {
            // Allow direct desktop access (no Origin header means direct programmatic request)
            Log("Origin is empty. Direct local request allowed.");
            return true;
        }

        // Trimmed and lower-cased; this exact string is what the lists are compared against and
        // what a prompt stores.
        string trimmedOrigin = origin.Trim().ToLower();

        // Default whitelist/auto-allowed
        Uri originUri;
        string originHost = Uri.TryCreate(trimmedOrigin, UriKind.Absolute, out originUri) ? originUri.Host : "";
        if (originHost == "localhost" || originHost == "127.0.0.1" || originHost == "pos-portal.example" || originHost.EndsWith(".pos-portal.example"))
        {
            Log("Origin whitelisted: " + trimmedOrigin + ". Access allowed.");
            return true;
        }

        lock (settingsLock)
        {
            // The allow list is checked first, so an origin present in both lists is allowed.
            if (allowedOrigins.Contains(trimmedOrigin))
            {
                Log("Origin found in allowed settings list: " + trimmedOrigin + ". Access allowed.");
                return true;
            }
            if (blockedOrigins.Contains(trimmedOrigin))
            {
                Log("Origin found in blocked settings list: " + trimmedOrigin + ". Access denied.");
                return false;
            }
        }

        // Prompt on UI thread (modal)
        try
        {
            Log("Origin requires permission: " + trimmedOrigin + ". Prompting user...");
            // Invoke runs the prompt on the UI thread and blocks this worker thread until the user
            // answers, so the HTTP client waits for the decision while other connections are still
            // accepted. Any failure to invoke denies the request.
            int result = (int)this.Invoke(new Func<string, int>(RequestPermissionFromUser), trimmedOrigin);
            Log("User prompt decision for " + trimmedOrigin + " was: " + result);
            return result == 1 || result == 2; // 1 = Always Allow, 2 = Allow Once
        }
        catch (Exception ex)
        {
            Log("Failed to invoke permission prompt for " + trimmedOrigin + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shows the modal prompt owned by the hidden form and maps its result to a code: Yes stores
    /// the origin in the allow list and returns 1, Ignore returns 2 without storing anything, and
    /// every other result, including closing the dialog, stores it in the block list and returns 3.
    /// A list is saved only when the origin was not already in it.
    /// </summary>
    private int RequestPermissionFromUser(string origin)
    {
        using (var prompt = new PermissionPromptForm(origin))
        {
            DialogResult result = prompt.ShowDialog(this);
            if (result == DialogResult.Yes)
            {
                // Always Allow
                lock (settingsLock)
                {
                    if (!allowedOrigins.Contains(origin))
                    {
                        allowedOrigins.Add(origin);
                        SaveOriginSettings();
                    }
                }
                return 1;
            }
            else if (result == DialogResult.Ignore)
            {
                // Allow Once
                return 2;
            }
            else
            {
                // Block & Remember
                lock (settingsLock)
                {
                    if (!blockedOrigins.Contains(origin))
                    {
                        blockedOrigins.Add(origin);
                        SaveOriginSettings();
                    }
                }
                return 3;
            }
        }
    }

    // ── HTTP Server (Desktop Bridge) ──

    private void StartServer()
    {
        // Binds the listener with up to five attempts two seconds apart, then runs the accept loop
        // on this background thread. Each attempt first tries a dual-mode IPv6 socket and only if
        // that throws falls back to an IPv4 socket on all interfaces.
        Log("Starting HTTP server on port " + Port);

        int maxRetries = 5;
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                Log($"Attempt {attempt}: trying IPv6Any listener...");
                listener = new TcpListener(IPAddress.IPv6Any, Port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Turning IPv6Only off before Start lets the IPv6 socket accept IPv4 clients too;
                // they then appear as IPv4-mapped IPv6 addresses, which IsLoopbackAddress converts
                // back.
                listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                listener.Start();
                isListening = true;
                Log("Successfully bound to IPv6Any!");
            }
            catch (Exception ipv6Ex)
            {
                Log($"IPv6Any failed: {ipv6Ex.Message}");
                try
                {
                    Log($"Attempt {attempt}: trying IPvAny listener...");
                    listener = new TcpListener(IPAddress.Any, Port);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    isListening = true;
                    Log("Successfully bound to IPvAny!");
                }
                catch (Exception ipv4Ex)
                {
                    Log($"IPvAny failed: {ipv4Ex.Message}");
                    // On the fifth failure the status turns red, a balloon naming the port is
                    // shown if notifications are on, and the thread ends without listening.
                    if (attempt < maxRetries)
                    {
                        Log("Retrying in 2 seconds...");
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        UpdateStatus(false);
                        Log("Max retries reached. Server failed to start: " + ipv4Ex.Message);
                        ShowBalloon("BillBook Printer Helper", "Failed to start: " + ipv4Ex.Message + "\nPort " + Port + " may be in use.", ToolTipIcon.Error);
                        return;
                    }
                }
            }

            // If bound successfully, break out of retry loop
            break;
        }

        // Reached only after a successful bind, since the final failed attempt returns above.
        UpdateStatus(true);
        Log($"Server is actively listening on port {Port}");
        ShowBalloon("BillBook Printer Helper", "Helper is ready! Connected printers are available for direct printing.", ToolTipIcon.Info);

        while (isListening)
        {
            try
            {
                // Each connection is handled on the thread pool so a slow client or an open
                // permission prompt does not hold up further accepts.
                var client = listener.AcceptTcpClient();
                Log($"New TCP client connected: {client.Client.RemoteEndPoint}");
                ThreadPool.QueueUserWorkItem(o => HandleClient(client));
            }
            catch (Exception)
            {
                // An exception ends the loop only once isListening is false; otherwise the loop
                // goes on accepting.
                if (!isListening) break;
            }
        }
    }

    /// <summary>
    /// Drops the balloon when notifications are off, before any thread hop; otherwise it marshals
    /// to the UI thread the same way UpdateStatus does and passes a 3000 ms timeout.
    /// </summary>
    private void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        if (!enableNotifications) return;
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Action<string, string, ToolTipIcon>(ShowBalloon), title, text, icon);
            return;
        }
        trayIcon.ShowBalloonTip(3000, title, text, icon);
    }

    /// <summary>
    /// Looks for the viewer next to the executable, in its sumatra subfolder, then in the two
    /// Program Files folders, and keeps the first path that exists.
    /// </summary>
    private static void SetupSumatraPDF()
    {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = new string[]
        {
            Path.Combine(exeDir, "SumatraPDF.exe"),
            Path.Combine(exeDir, "sumatra", "SumatraPDF.exe"),
            @"C:\Program Files\SumatraPDF\SumatraPDF.exe",
            @"C:\Program Files (x86)\SumatraPDF\SumatraPDF.exe"
        };
        foreach (string c in candidates)
        {
            if (File.Exists(c)) { sumatraPath = c; return; }
        }

        // Not found - try downloading
        try
        {
            // If none exists, it downloads a 64-bit build into the sumatra subfolder next to the
            // executable; TLS 1.2 is set process-wide before the download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string downloadDir = Path.Combine(exeDir, "sumatra");
            if (!Directory.Exists(downloadDir)) Directory.CreateDirectory(downloadDir);
            string downloadFile = Path.Combine(downloadDir, "SumatraPDF.exe");
            string sumatraUrl = "https://www.sumatrapdfreader.org/dl/rel/3.5.2/SumatraPDF-3.5.2-64.exe";

            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "BillBookPrintHelper/0.2");
                wc.DownloadFile(sumatraUrl, downloadFile);
            }

            // A file of 1,000,000 bytes or less is treated as a failed download and deleted,
            // leaving sumatraPath empty; any exception also leaves it empty.
            if (File.Exists(downloadFile) && new FileInfo(downloadFile).Length > 1000000)
            {
                sumatraPath = downloadFile;
            }
            else
            {
                try { File.Delete(downloadFile); } catch { }
            }
        }
        catch { }
    }

    private static bool IsLoopbackAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Serves one connection: a non-loopback peer is closed with no reply; otherwise the request is
    /// parsed by hand, checked by origin and answered, and the finally block closes the connection.
    /// Any exception ends the request silently.
    /// </summary>
    private void HandleClient(TcpClient client)
    {
        try
        {
            IPEndPoint remote = client.Client.RemoteEndPoint as IPEndPoint;
            if (remote == null || !IsLoopbackAddress(remote.Address))
            {
                Log($"Rejected non-local connection: {client.Client.RemoteEndPoint}");
                return;
            }

            using (NetworkStream stream = client.GetStream())
            {
                // A client that sends nothing for 5 seconds makes Read throw, which the outer
                // catch swallows.
                stream.ReadTimeout = 5000;
                byte[] buffer = new byte[16384];

                // One read of up to 16 KB has to contain the whole header block; only the POST
                // body is read further below.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0) return;

                string request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                string headerPart = request;
                string bodyPart = "";
                // Without a blank line the whole text counts as headers and the body stays empty.
                int headerEndIndex = request.IndexOf("\r\n\r\n");
                if (headerEndIndex != -1)
                {
                    headerPart = request.Substring(0, headerEndIndex);
                    bodyPart = request.Substring(headerEndIndex + 4);
                }

                string[] headerLines = headerPart.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (headerLines.Length == 0) return;

                string requestLine = headerLines[0];
                string[] parts = requestLine.Split(' ');
                // A request line needs method, path and version, as in GET /printers HTTP/1.1;
                // anything shorter is dropped with no reply.
                if (parts.Length < 3) return;

                string method = parts[0];
                string path = parts[1];

                int contentLength = 0;
                string origin = "";
                foreach (string line in headerLines)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        // An unparsable value leaves contentLength at 0, so no further body is
                        // read.
                        int.TryParse(line.Substring("Content-Length:".Length).Trim(), out contentLength);
                    }
                    else if (line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                    {
                        origin = line.Substring("Origin:".Length).Trim();
                    }
                }

                if (method == "POST" && contentLength > 0)
                {
                    // Counts the body bytes already received, then reads the rest: with
                    // Content-Length 500 and 200 body bytes in the first read, it asks for up to
                    // 300 more and stops early if the client closes.
                    int currentLength = Encoding.UTF8.GetByteCount(bodyPart);
                    while (currentLength < contentLength)
                    {
                        int toRead = Math.Min(buffer.Length, contentLength - currentLength);
                        int chunkRead = stream.Read(buffer, 0, toRead);
                        if (chunkRead == 0) break;
                        bodyPart += Encoding.UTF8.GetString(buffer, 0, chunkRead);
                        currentLength += chunkRead;
                    }
                }

                // Check origin permission protection
                if (!CheckOriginPermission(origin))
                {
                    // The origin check runs before the preflight branch, so an OPTIONS request
                    // from an unknown origin already triggers the prompt. The 403 still carries
                    // CORS headers so a browser can read it, and Content-Length 9 is the length of
                    // Forbidden.
                    string corsOrigin = string.IsNullOrEmpty(origin) ? "*" : origin;
                    string deniedResponse =
                        "HTTP/1.1 403 Forbidden\r\n" +
                        "Access-Control-Allow-Origin: " + corsOrigin + "\r\n" +
                        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                        "Access-Control-Allow-Headers: Content-Type\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\n" +
                        "Content-Type: text/plain\r\n" +
                        "Content-Length: 9\r\n" +
                        "Connection: close\r\n\r\n" +
                        "Forbidden";
                    byte[] deniedBytes = Encoding.UTF8.GetBytes(deniedResponse);
                    stream.Write(deniedBytes, 0, deniedBytes.Length);
                    stream.Flush();
                    // Half-closing the send side marks the end of the response; the finally block
                    // then closes the socket.
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    return;
                }

                // Handle OPTIONS preflight
                if (method == "OPTIONS")
                {
                    string corsOrigin = string.IsNullOrEmpty(origin) ? "*" : origin;
                    // Echoes the request's origin, or * when there is none, along with the allowed
                    // methods and the private-network header, with an empty body.
                    string preflightResponse =
                        "HTTP/1.1 200 OK\r\n" +
                        "Access-Control-Allow-Origin: " + corsOrigin + "\r\n" +
                        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                        "Access-Control-Allow-Headers: Content-Type\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\n" +
                        "Content-Length: 0\r\n" +
                        "Connection: close\r\n\r\n";
                    byte[] preflightBytes = Encoding.UTF8.GetBytes(preflightResponse);
                    stream.Write(preflightBytes, 0, preflightBytes.Length);
                    stream.Flush();
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    return;
                }

                // Route
                if (path == "/printers" && method == "GET")
                {
                    // Method and path must match exactly and case-sensitively, so a path with a
                    // query string such as /printers?x=1 falls through to 404.
                    HandleGetPrinters(stream, client, origin);
                }
                else if (path == "/print" && method == "POST")
                {
                    HandlePrint(stream, client, bodyPart, origin);
                }
                else if (path == "/status" && method == "GET")
                {
                    // Reports sumatraPDF as a JSON boolean that is true when a viewer path was
                    // found.
                    SendJsonResponse(stream, $"{{\"status\":\"ok\",\"version\":\"0.2\",\"sumatraPDF\":{(string.IsNullOrEmpty(sumatraPath) ? "false" : "true")},\"tray\":true}}", 200, client, origin);
                }
                else
                {
                    SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"Not Found\"}", 404, client, origin);
                }
            }
        }
        catch { }
        finally
        {
            try { client.Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns the installed printer names as a JSON array of escaped strings, such as ["Printer
    /// A","Printer B"], or [] when none are installed; the first flag puts commas only between
    /// items.
    /// </summary>
    private static void HandleGetPrinters(NetworkStream stream, TcpClient client, string origin)
    {
        var sb = new StringBuilder();
        sb.Append("[");
        bool first = true;
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            if (!first) sb.Append(",");
            sb.Append("\"" + EscapeJson(printer) + "\"");
            first = false;
        }
        sb.Append("]");
        SendJsonResponse(stream, sb.ToString(), 200, client, origin);
    }

    /// <summary>
    /// Expects a JSON body with string fields printer and url, and either one missing or empty
    /// gives 400. The url is downloaded to a uniquely named temp file, checked and printed through
    /// TryPrint, and the reply is 200 on success or 500 with the reason.
    /// </summary>
    private void HandlePrint(NetworkStream stream, TcpClient client, string bodyPart, string origin)
    {
        string printerName = ExtractJsonValue(bodyPart, "printer");
        string pdfUrl = ExtractJsonValue(bodyPart, "url");

        if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(pdfUrl))
        {
            SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"Missing printer or url parameters\"}", 400, client, origin);
            return;
        }

        string tempFile = "";
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The name is BillBook_ plus the first 8 hex characters of a new GUID, so concurrent
            // jobs use different files.
            tempFile = Path.Combine(Path.GetTempPath(), "BillBook_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "BillBookPrintHelper/0.2");
                wc.DownloadFile(pdfUrl, tempFile);
            }

            FileInfo fi = new FileInfo(tempFile);
            // Files under 100 bytes are rejected, and so is any file whose first four bytes are
            // not the ASCII PDF signature %PDF.
            if (fi.Length < 100)
            {
                SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"Downloaded file is empty or too small\"}", 500, client, origin);
                try { File.Delete(tempFile); } catch { }
                return;
            }

            byte[] header = new byte[4];
            using (FileStream fs = File.OpenRead(tempFile))
            {
                fs.Read(header, 0, 4);
            }
            if (Encoding.ASCII.GetString(header) != "%PDF")
            {
                SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"Downloaded file is not a valid PDF\"}", 500, client, origin);
                try { File.Delete(tempFile); } catch { }
                return;
            }
        }
        catch (Exception ex)
        {
            SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"PDF download failed: " + EscapeJson(ex.Message) + "\"}", 500, client, origin);
            // tempFile is still empty if the failure came before its assignment; the delete error
            // is then ignored.
            try { File.Delete(tempFile); } catch { }
            return;
        }

        // Try printing methods (silently - no status shown)
        string printResult = TryPrint(tempFile, printerName);

        // TryPrint reports success with the exact string OK and otherwise returns an error message
        // that goes into the JSON reply.
        if (printResult == "OK")
        {
            ShowBalloon("Print Job Sent", "Invoice sent to " + printerName, ToolTipIcon.Info);
            SendJsonResponse(stream, "{\"status\":\"success\",\"message\":\"Print job sent successfully\"}", 200, client, origin);
        }
        else
        {
            SendJsonResponse(stream, "{\"status\":\"error\",\"message\":\"" + EscapeJson(printResult) + "\"}", 500, client, origin);
        }

        // The file is deleted 30 seconds later on a pool thread rather than now, because a print
        // process started by TryPrint may still be reading it.
        ThreadPool.QueueUserWorkItem(o =>
        {
            Thread.Sleep(30000);
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        });
    }

    /// <summary>
    /// Removes every double quote and any trailing backslashes, so the value cannot end the quoted
    /// command-line argument it is placed in, where a backslash right before the closing quote
    /// would escape that quote. For example the name HP "X"\ becomes HP X.
    /// </summary>
    private static string SanitizeArg(string value)
    {
        return value.Replace("\"", "").TrimEnd('\\');
    }

    /// <summary>
    /// Tries up to five methods in order and returns OK from the first that counts as success: the
    /// viewer's silent print, headless Chrome, headless Edge, a RAW spooler write, then the shell
    /// print verb. A failure or exception in one method falls through to the next, and only when
    /// all fail is the message at the end returned.
    /// </summary>
    private static string TryPrint(string pdfPath, string printerName)
    {
        // Method 1: SumatraPDF
        if (!string.IsNullOrEmpty(sumatraPath) && File.Exists(sumatraPath))
        {
            try
            {
                var si = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = sumatraPath,
                    Arguments = $"-print-to \"{SanitizeArg(printerName)}\" -silent \"{pdfPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = System.Diagnostics.Process.Start(si))
                {
                    if (proc != null)
                    {
                        // Counts as success when the process exits with code 0 or is still running
                        // after 30 seconds; a non-zero exit falls through to the next method.
                        if (!proc.WaitForExit(30000) || proc.ExitCode == 0) return "OK";
                    }
                }
            }
            catch { }
        }

        // Method 2: Chrome headless
        string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
        if (File.Exists(chromePath))
        {
            try
            {
                // A dedicated profile folder under temp keeps this headless run apart from the
                // user's own browser profile.
                string chromeProfileDir = Path.Combine(Path.GetTempPath(), "BillBookChromeProfile");
                if (!Directory.Exists(chromeProfileDir)) Directory.CreateDirectory(chromeProfileDir);
                string fileUrl = "file:///" + pdfPath.Replace("\\", "/");
                var si = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = chromePath,
                    Arguments = $"--headless --disable-gpu --no-sandbox --disable-extensions --user-data-dir=\"{chromeProfileDir}\" --print-to-printer=\"{SanitizeArg(printerName)}\" \"{fileUrl}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = System.Diagnostics.Process.Start(si))
                {
                    if (proc != null)
                    {
                        // Same success rule as the viewer, with a 20-second wait.
                        if (!proc.WaitForExit(20000) || proc.ExitCode == 0) return "OK";
                    }
                }
            }
            catch { }
        }

        // Method 3: Edge headless
        string edgePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
        // Checks the x86 Program Files location first, then the 64-bit one.
        if (!File.Exists(edgePath)) edgePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
        if (File.Exists(edgePath))
        {
            try
            {
                string edgeProfileDir = Path.Combine(Path.GetTempPath(), "BillBookEdgeProfile");
                if (!Directory.Exists(edgeProfileDir)) Directory.CreateDirectory(edgeProfileDir);
                string fileUrl = "file:///" + pdfPath.Replace("\\", "/");
                var si = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = edgePath,
                    Arguments = $"--headless=old --no-sandbox --disable-gpu --user-data-dir=\"{edgeProfileDir}\" --print-to-printer --printer-name=\"{SanitizeArg(printerName)}\" \"{fileUrl}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = System.Diagnostics.Process.Start(si))
                {
                    if (proc != null)
                    {
                        if (!proc.WaitForExit(20000) || proc.ExitCode == 0) return "OK";
                    }
                }
            }
            catch { }
        }

        // Method 4: Direct Raw Spooler API (only printers that understand PDF data print it)
        try
        {
            // Counts as success whenever the spooler accepts the bytes, whatever the printer does
            // with PDF data.
            if (SendBytesToPrinter(printerName, pdfPath)) return "OK";
        }
        catch { }

        // Method 5: Windows default PDF handler print verb (Adobe Reader / Edge)
        try
        {
            // Asks the shell to run the print verb registered for .pdf files on the temp file;
            // printerName is not passed to this method.
            var si = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = pdfPath,
                Verb = "print",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            using (var proc = System.Diagnostics.Process.Start(si))
            {
                if (proc != null)
                {
                    proc.WaitForExit(20000);
                    // Any started process counts as success after waiting up to 20 seconds; when
                    // Process.Start returns null because no new process was started, this method
                    // fails and the message below is returned.
                    return "OK";
                }
            }
        }
        catch { }

        return "All print methods failed. Please ensure SumatraPDF is installed.";
    }

    // ── Direct Win32 Spooler RAW API ──
    private static bool SendBytesToPrinter(string printerName, string filePath)
    {
        // Sends the file's bytes unchanged as one RAW job in the spooler call order OpenPrinter,
        // StartDocPrinter, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, with
        // ClosePrinter in finally once the printer was opened. Returns true only when WritePrinter
        // reports success; a printer name OpenPrinter rejects returns false at once.
        IntPtr hPrinter = IntPtr.Zero;
        bool success = false;

        if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            return false;

        try
        {
            DOCINFOA di = new DOCINFOA()
            {
                pDocName = "BillBook Invoice",
                pDatatype = "RAW"
            };

            // Level 1 = DOC_INFO_1 structure
            if (StartDocPrinter(hPrinter, 1, ref di))
            {
                if (StartPagePrinter(hPrinter))
                {
                    byte[] fileBytes = File.ReadAllBytes(filePath);
                    // The whole file is copied into one unmanaged buffer for WritePrinter and
                    // freed right after the call.
                    IntPtr unmanagedBytes = Marshal.AllocCoTaskMem(fileBytes.Length);
                    Marshal.Copy(fileBytes, 0, unmanagedBytes, fileBytes.Length);

                    int written;
                    success = WritePrinter(hPrinter, unmanagedBytes, fileBytes.Length, out written);
                    Marshal.FreeCoTaskMem(unmanagedBytes);

                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }

        return success;
    }

    /// <summary>
    /// Writes a complete HTTP/1.1 response with CORS headers that echo the origin or use *, then
    /// half-closes the send side, leaving the caller to close the client. Status codes other than
    /// 200, 400, 404 and 500 keep the text OK.
    /// </summary>
    private static void SendJsonResponse(NetworkStream stream, string json, int statusCode, TcpClient client, string origin)
    {
        // Content-Length uses this UTF-8 byte count, not the character count; a printer name
        // containing é adds 2 bytes for 1 character.
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
        string statusText = "OK";
        switch (statusCode)
        {
            case 200: statusText = "OK"; break;
            case 400: statusText = "Bad Request"; break;
            case 404: statusText = "Not Found"; break;
            case 500: statusText = "Internal Server Error"; break;
        }

        string corsOrigin = string.IsNullOrEmpty(origin) ? "*" : origin;
        string resp =
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            $"Access-Control-Allow-Origin: {corsOrigin}\r\n" +
            $"Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
            $"Access-Control-Allow-Headers: Content-Type\r\n" +
            $"Access-Control-Allow-Private-Network: true\r\n" +
            $"Content-Type: application/json\r\n" +
            $"Content-Length: {jsonBytes.Length}\r\n" +
            $"Connection: close\r\n\r\n";

        byte[] respBytes = Encoding.UTF8.GetBytes(resp);
        stream.Write(respBytes, 0, respBytes.Length);
        stream.Write(jsonBytes, 0, jsonBytes.Length);
        stream.Flush();
        try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
    }

    /// <summary>
    /// Escapes backslash first so the backslashes added by the later replacements are not doubled,
    /// then quote, newline, carriage return and tab; a"b becomes a\"b. Null or empty input returns
    /// an empty string.
    /// </summary>
    private static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    /// <summary>
    /// Finds the first quoted key, the next colon and the next double quote after it, then scans to
    /// the closing quote, jumping two characters at each backslash so escaped quotes do not end the
    /// value, and unescapes the raw text with Regex.Unescape. For {"printer":"HP \"A\""} and key
    /// printer the scan skips both \" pairs and returns HP "A". Returns an empty string when the
    /// key, colon, opening or closing quote is missing.
    /// </summary>
    private static string ExtractJsonValue(string json, string key)
    {
        string searchKey = "\"" + key + "\"";
        int keyIndex = json.IndexOf(searchKey);
        if (keyIndex == -1) return "";
        int colonIndex = json.IndexOf(":", keyIndex);
        if (colonIndex == -1) return "";
        int valueStartIndex = json.IndexOf("\"", colonIndex);
        if (valueStartIndex == -1) return "";
        int valueEndIndex = valueStartIndex + 1;
        while (valueEndIndex < json.Length && json[valueEndIndex] != '"') valueEndIndex += json[valueEndIndex] == '\\' ? 2 : 1;
        if (valueEndIndex >= json.Length) return "";
        return System.Text.RegularExpressions.Regex.Unescape(json.Substring(valueStartIndex + 1, valueEndIndex - valueStartIndex - 1));
    }
}
