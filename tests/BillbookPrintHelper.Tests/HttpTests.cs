/*
 * HTTP-level checks against the shared helper on port 9100: each test sends raw requests and
 * asserts on the status line and on the JSON body at the end of the reply. The print test runs end
 * to end, from the test file server through the helper to the cups-pdf queue named PDF, and reads
 * the printed file back from disk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[Collection("2 running helper")]
public class HttpTests
{
    public HttpTests()
    {
        // Reading Shared starts the helper on first use, so it is running before any request is
        // sent.
        Assert.NotNull(App.Shared);
    }

    [Fact]
    public void StatusSaysOkAndThatSumatraPdfWasFound()
    {
        string reply = App.Http("GET", "/status");
        Assert.StartsWith("HTTP/1.1 200 OK", reply);
        // EndsWith on a string that starts with the blank line pins the whole body to exactly this
        // JSON.
        Assert.EndsWith("\r\n\r\n{\"status\":\"ok\",\"version\":\"0.2\",\"sumatraPDF\":true,\"tray\":true}", reply);
    }

    [Fact]
    public void PrintersListsTheInstalledQueues()
    {
        string reply = App.Http("GET", "/printers");
        Assert.StartsWith("HTTP/1.1 200 OK", reply);
        Assert.Contains("\r\n\r\n[", reply);
        Assert.Contains("\"PDF\"", reply);
    }

    [Fact]
    public void PrintSendsTheDownloadedInvoiceToTheQueue()
    {
        // cups-pdf writes into the PDF folder of the printing user's home as the passwd file gives it.
        string home = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
            .First(f => f[0] == Environment.UserName)[5];
        string output = Path.Combine(home, "PDF");
        Directory.CreateDirectory(output);
        // Only files that are new after this snapshot count, so leftovers from earlier runs are
        // ignored.
        var before = Directory.GetFiles(output);

        string reply = App.Print("PDF", "/invoice.pdf");

        Assert.StartsWith("HTTP/1.1 200 OK", reply);
        Assert.EndsWith("{\"status\":\"success\",\"message\":\"Print job sent successfully\"}", reply);
        // Polls because the file appears only once the queue has handled the job. The name prefix,
        // the header and the trailing %%EOF must all match, so a partly written file does not
        // pass.
        Assert.NotNull(App.Wait(() => Directory.GetFiles(output).Except(before).FirstOrDefault(f =>
            {
                string printed = File.ReadAllText(f);
                return Path.GetFileName(f).StartsWith("BillBook_") && printed.StartsWith("%PDF") && printed.TrimEnd().EndsWith("%%EOF");
            })));
        // Checks only the reply: the helper must accept a url with "\/" escapes.
        Assert.EndsWith("{\"status\":\"success\",\"message\":\"Print job sent successfully\"}", App.Print("PDF", "/invoice.pdf", escapeSlashes: true));
    }

    [Fact]
    public void PrintAnswersErrorsForMissingParametersBadDownloadsAndRefusedQueues()
    {
        // An empty printer name counts as missing, just as an absent url does.
        Assert.StartsWith("HTTP/1.1 400 Bad Request", App.Print("", "/invoice.pdf"));
        Assert.EndsWith("{\"status\":\"error\",\"message\":\"Missing printer or url parameters\"}",
            App.Http("POST", "/print", null, "{\"printer\":\"PDF\"}"));

        // The test server answers 404 for this path, and the helper reports it as a 500 with a
        // download error.
        string failed = App.Print("PDF", "/missing.pdf");
        Assert.StartsWith("HTTP/1.1 500", failed);
        Assert.Contains("\"message\":\"PDF download failed: ", failed);
        Assert.EndsWith("\"message\":\"Downloaded file is empty or too small\"}", App.Print("PDF", "/tiny.pdf"));
        Assert.EndsWith("\"message\":\"Downloaded file is not a valid PDF\"}", App.Print("PDF", "/page.html"));

        // The queue name does not exist, so the reply is expected to say that every print method
        // failed.
        string refused = App.Print("NoSuchQueue", "/invoice.pdf");
        Assert.StartsWith("HTTP/1.1 500 Internal Server Error", refused);
        Assert.Contains("\"message\":\"All print methods failed.", refused);
    }

    [Fact]
    public void PreflightEchoesTheOriginAndUnknownPathsAre404()
    {
        // localhost:3000 is whitelisted, so no prompt opens, and the Origin header is echoed back.
        string preflight = App.Http("OPTIONS", "/print", "http://localhost:3000");
        Assert.StartsWith("HTTP/1.1 200 OK", preflight);
        Assert.Contains("Access-Control-Allow-Origin: http://localhost:3000\r\n", preflight);
        Assert.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n", preflight);
        Assert.Contains("Access-Control-Allow-Private-Network: true\r\n", preflight);
        // Without an Origin header, the reply allows any origin.
        Assert.Contains("Access-Control-Allow-Origin: *\r\n", App.Http("OPTIONS", "/anything"));

        string unknown = App.Http("GET", "/nothing-here");
        Assert.StartsWith("HTTP/1.1 404 Not Found", unknown);
        Assert.EndsWith("{\"status\":\"error\",\"message\":\"Not Found\"}", unknown);
    }
}
