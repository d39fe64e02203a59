/*
 * Exercises the helper's origin checks on the shared instance. A request whose Origin header is
 * neither whitelisted nor saved opens a PermissionPromptForm, which the test answers on the UI
 * thread while the request waits on a worker task. The answer decides the reply (200 or 403) and
 * whether the origin is written to allowed_origins.txt or blocked_origins.txt, which Saved reads
 * back. Each test uses its own origin, because saved answers last for the whole run.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[Collection("2 running helper")]
public class PermissionTests
{
    private readonly BillbookPrintHelper app = App.Shared;

    private static string Saved(string list)
    {
        string file = Path.Combine(App.Settings, list + "_origins.txt");
        // A missing file reads as an empty list.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>Sends a request from the site, answers the Security Alert with the given button
    /// (or Esc) and returns the helper's reply.</summary>
    private string AskAndAnswer(string origin, string button)
    {
        // Runs on a pool thread because the reply comes only after the prompt is answered; calling
        // Http here would block this thread.
        Task<string> reply = Task.Run(() => App.Http("GET", "/status", origin));
        PermissionPromptForm prompt = App.OpenForm<PermissionPromptForm>(app);
        Assert.NotNull(prompt);
        App.OnUi(prompt, () =>
        {
            // With a null text, Find returns the first Label found depth-first, which must show
            // the site.
            Assert.Contains("Website: " + origin, App.Find<Label>(prompt, null).Text);
            // Esc goes through Form.ProcessDialogKey, as a key press would, and is expected to act
            // like Block.
            if (button == "Esc") typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(prompt, new object[] { Keys.Escape });
            else App.Find<Button>(prompt, button).PerformClick();
            return 0;
        });
        // Blocks until the helper replies after the dialog closes.
        return reply.Result;
    }

    [Fact]
    public void RequestsWithoutOriginAndFromWhitelistedHostsPassWithoutPrompt()
    {
        // null sends no Origin header; the subdomain checks that subdomains of a whitelisted host
        // also pass.
        foreach (string origin in new[] { null, "http://localhost:3000", "http://127.0.0.1:8080", "https://pos-portal.example", "https://shop.pos-portal.example" })
        {
            Assert.StartsWith("HTTP/1.1 200 OK", App.Http("GET", "/status", origin));
        }
    }

    [Fact]
    public void AlwaysAllowSavesTheSiteSoItIsNotAskedAgain()
    {
        Assert.StartsWith("HTTP/1.1 200 OK", AskAndAnswer("https://always.example", "Always Allow"));
        Assert.Contains("https://always.example", Saved("allowed"));
        Assert.StartsWith("HTTP/1.1 200 OK", App.Http("GET", "/status", "https://always.example"));
    }

    [Fact]
    public void AllowOncePassesWithoutSavingSoTheSiteIsAskedAgain()
    {
        Assert.StartsWith("HTTP/1.1 200 OK", AskAndAnswer("https://once.example", "Allow Once"));
        Assert.DoesNotContain("https://once.example", Saved("allowed") + Saved("blocked"));
        // Passes only if a second prompt opens, since OpenForm must find one.
        Assert.StartsWith("HTTP/1.1 200 OK", AskAndAnswer("https://once.example", "Allow Once"));
    }

    [Fact]
    public void BlockAndEscSaveTheSiteAndAnswer403()
    {
        string blocked = AskAndAnswer("https://block.example", "Block Website");
        Assert.StartsWith("HTTP/1.1 403 Forbidden", blocked);
        Assert.EndsWith("\r\n\r\nForbidden", blocked);
        Assert.StartsWith("HTTP/1.1 403 Forbidden", AskAndAnswer("https://esc.example", "Esc"));
        Assert.Contains("https://block.example", Saved("blocked"));
        Assert.Contains("https://esc.example", Saved("blocked"));
        Assert.StartsWith("HTTP/1.1 403 Forbidden", App.Http("GET", "/status", "https://block.example"));
    }
}
