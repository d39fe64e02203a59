/*
 * Drives the helper inside the test process. A static constructor gives each run a fresh data
 * folder, runs the stub setup script and starts a small loopback HTTP server that holds the test
 * files. Start then invokes the helper's private Main on an STA thread and polls
 * Application.OpenForms until the helper's form has a handle. Shared starts one helper lazily and
 * waits for its status item to report Active, so every test in the "2 running helper" collection
 * talks to that one instance on port 9100. The other members poll, marshal calls to the UI thread,
 * reach private members by reflection and write raw HTTP/1.1 requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("CollectionsByName", "BillbookPrintHelper.Tests")]

// The start on a taken port runs before the shared helper holds port 9100, and Exit runs last.
public class CollectionsByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
    {
        // Ordinal order compares the leading digits first, so "1 start on a taken port" sorts
        // before "2 running helper", which sorts before "3 exit". A new collection needs a digit
        // prefix to land in a chosen place.
        return collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}

/// <summary>
/// Starts the helper through its own Main on an STA thread, after the setup in stubs/, with its
/// settings and log in a folder of the run's own (HOME, for Mono's registry, comes from dotnet test -e).
/// </summary>
internal static class App
{
    /// <summary>
    /// Folder under the fresh XDG_DATA_HOME where the tests look for log.txt, notifications.txt and
    /// the origin lists.
    /// </summary>
    public static readonly string Settings;
    /// <summary>
    /// Base URL of the file server with no trailing slash, so Print appends paths that start with
    /// "/".
    /// </summary>
    private static readonly string PdfServer;
    /// <summary>
    /// The thread running the shared helper's message loop; it is assigned only when Shared is
    /// first read, and ExitTests joins it.
    /// </summary>
    public static Thread SharedUi;
    private static readonly Lazy<BillbookPrintHelper> shared = new Lazy<BillbookPrintHelper>(() =>
    {
        var app = Start(out SharedUi);
        var status = Field<ToolStripMenuItem>(app, "statusItem");
        // Gives the shared server up to 15 seconds to report Active before the first test uses it.
        Within(15, () => status.Text.StartsWith("Status: Active"));
        return app;
    });

    static App()
    {
        // The static constructor runs before Start can be called, so the variable is already in
        // the process environment when the helper's Main runs.
        string data = Path.Combine(Path.GetTempPath(), "billbook-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Settings = Path.Combine(data, "BillBookPrinterHelper");
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        // Assumes the test binaries sit five directory levels below the repository root, which
        // holds stubs/setup.sh.
        string setupScript = Path.GetFullPath(Path.Combine(exeDir, "../../../../../stubs/setup.sh"));
        using (var setup = Process.Start(new ProcessStartInfo("sh", $"\"{setupScript}\" \"{exeDir}\"") { UseShellExecute = false }))
        {
            setup.WaitForExit();
            // Throwing here fails the type initializer, so every test that touches App fails with
            // a TypeInitializationException.
            if (setup.ExitCode != 0) throw new InvalidOperationException("stubs/setup.sh failed");
        }
        PdfServer = ServeTestFiles();
    }

    public static BillbookPrintHelper Shared { get { return shared.Value; } }

    public static BillbookPrintHelper Start(out Thread ui)
    {
        // Main is non-public and static, so it is found by reflection and given an empty argument
        // array.
        MethodInfo main = typeof(BillbookPrintHelper).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        ui = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
        // WinForms needs a single-threaded apartment for its message loop and dialogs.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Returns the first open helper form that has a handle, or null after 15 seconds. A second
        // Start while another helper form is still open could therefore return the old form.
        return Wait(() => Application.OpenForms.OfType<BillbookPrintHelper>().FirstOrDefault(f => f.IsHandleCreated));
    }

    public static bool Within(int seconds, Func<bool> condition)
    {
        // Polls every 100 ms until the condition is true or the time runs out.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
        {
            // An InvalidOperationException, such as OpenForms changing while it is enumerated,
            // counts as "not yet". Any other exception propagates.
            try { if (condition()) return true; } catch (InvalidOperationException) { }
        }
        return false;
    }

    public static T Wait<T>(Func<T> get) where T : class
    {
        T value = null;
        // Returns the last value get produced, or null if it never produced one within 15 seconds.
        Within(15, () => (value = get()) != null);
        return value;
    }

    public static T OnUi<T>(Control control, Func<T> action)
    {
        // Control.Invoke blocks until the delegate has run on the control's UI thread. It rethrows
        // any exception from the delegate, including assertion failures, in the caller.
        return (T)control.Invoke(action);
    }

    public static T Field<T>(object owner, string name)
    {
        // Finds only non-public fields declared on the runtime type; for a static field the owner
        // is ignored. A wrong name makes GetField return null, and the call then fails with a
        // NullReferenceException.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);
    }

    public static object Call(object owner, string method, params object[] args)
    {
        return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
    }

    public static ToolStripMenuItem MenuItem(BillbookPrintHelper app, string text)
    {
        // Compares whole texts such as "Exit"; First throws when no item matches.
        return Field<ContextMenuStrip>(app, "trayMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
    }

    /// <summary>Clicks a tray menu item; it may open a modal window, so the click is not waited for.</summary>
    public static void Click(BillbookPrintHelper app, string text)
    {
        // Callers then poll with Within or OpenForm to see the click's effect.
        app.BeginInvoke(new Action(() => MenuItem(app, text).PerformClick()));
    }

    public static T OpenForm<T>(BillbookPrintHelper app, Func<T, bool> match = null) where T : Form
    {
        // Enumerates OpenForms on the helper's UI thread; with no match it takes the first form of
        // type T.
        return Wait(() => OnUi(app, () => Application.OpenForms.OfType<T>().FirstOrDefault(f => match == null || match(f))));
    }

    public static T Find<T>(Control root, string text) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            // Depth-first search: a matching child wins before its own children are searched, and
            // a null text accepts any control of type T.
            T found = child is T && (text == null || child.Text == text) ? (T)child : Find<T>(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Sends one request to the helper's port and returns the whole response.</summary>
    public static string Http(string method, string path, string origin = null, string body = "")
    {
        // Opens a new connection for each request. ReadToEnd returns only once the helper closes
        // the connection, and the 30-second timeout covers replies that wait on a prompt.
        using (var client = new TcpClient("127.0.0.1", 9100) { ReceiveTimeout = 30000 })
        {
            string request = $"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1:9100\r\n" +
                (origin == null ? "" : $"Origin: {origin}\r\n") +
                $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            client.GetStream().Write(bytes, 0, bytes.Length);
            return new StreamReader(client.GetStream()).ReadToEnd();
        }
    }

    /// <summary>Asks the helper to print a file that the test's own server holds at path; escapeSlashes
    /// writes the url as PHP's json_encode does, each "/" as "\/".</summary>
    public static string Print(string printer, string path, bool escapeSlashes = false)
    {
        string url = PdfServer + path;
        return Http("POST", "/print", null, $"{{\"printer\":\"{printer}\",\"url\":\"{(escapeSlashes ? url.Replace("/", "\\/") : url)}\"}}");
    }

    /// <summary>
    /// A minimal one-page PDF that starts with "%PDF" and ends with "%%EOF"; the print test checks
    /// for both in the printed output.
    /// </summary>
    private const string Invoice = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n" +
        "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
        "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

    // The invoices that the helper downloads, served on 127.0.0.1; any other path answers 404.
    private static string ServeTestFiles()
    {
        // "/tiny.pdf" has a PDF header but only 8 bytes. "/page.html" is 226 bytes with no PDF
        // header.
        var files = new Dictionary<string, string>
        {
            { "/invoice.pdf", Invoice },
            { "/tiny.pdf", "%PDF-1.4" },
            { "/page.html", "<html><body>" + new string('x', 200) + "</body></html>" },
        };
        // Binding port 0 lets the OS pick a free loopback port, which is released so that
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(() =>
        {
            // Serves one request at a time on a background thread, which does not keep the test
            // process alive.
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                string content;
                if (files.TryGetValue(context.Request.Url.AbsolutePath, out content))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(content);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        // No trailing slash.
        return $"http://127.0.0.1:{port}";
    }
}
