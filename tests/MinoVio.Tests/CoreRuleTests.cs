/*
 * Checks the core's pure rules with fixed inputs and no I/O beyond a temporary folder: bridge
 * folder validation, endpoint parsing, building fiscal commands and response text, turning
 * ReportOptions into caret commands and read selections, ANAF selections, export file names, and
 * the text shown for report results.
 */
using System;
using System.IO;
using MinoVio.Core;
using Xunit;

namespace MinoVio.Tests;

public class CoreRuleTests
{
    [Fact]
    public void BridgeFoldersMustBeSeparateSubfolders()
    {
        using var folder = new TempFolder();
        string P(string name) => Path.Combine(folder.Path, name);
        // The trailing slash is expected to be dropped. The third folder may be the parent of the
        // other two.
        var normalized = new BridgeFolders(P("Bonuri") + "/", P("Raspuns"), folder.Path).Normalize();
        Assert.Equal(P("Bonuri"), normalized.Receipt);
        // Rejected cases: a filesystem root, a response folder inside the receipt folder, a third
        // folder inside the response folder, and a blank path.
        Assert.Throws<ArgumentException>(() => new BridgeFolders("/", P("Raspuns"), P("s")).Normalize());
        Assert.Throws<ArgumentException>(() => new BridgeFolders(P("Bonuri"), P("Bonuri/R"), P("s")).Normalize());
        Assert.Throws<ArgumentException>(() => new BridgeFolders(P("Bonuri"), P("Raspuns"), P("Raspuns/s")).Normalize());
        Assert.Throws<ArgumentException>(() => new BridgeFolders(" ", P("Raspuns"), P("s")).Normalize());
        // Bonuri2 only shares a name prefix with Bonuri and is not nested in it, so it must be
        // accepted; a plain string prefix check would wrongly reject it.
        Assert.Equal(P("Bonuri2"), new BridgeFolders(P("Bonuri2"), P("Bonuri"), folder.Path).Normalize().Receipt);
    }

    [Fact]
    public void EndpointsFillDefaultsAndKeepTheTemplate()
    {
        // Example: a bare host becomes http on port 65400, and https gets 65401; both get
        // /api/Receipt. An explicit :80 with a path keeps the path, and the port disappears
        // because it is the default for http.
        Assert.Equal("http://evnono.local:65400/api/Receipt", ConnectSettings.Endpoint("evnono.local").AbsoluteUri);
        Assert.Equal("https://evnono.local:65401/api/Receipt", ConnectSettings.Endpoint("https://evnono.local").AbsoluteUri);
        Assert.Equal("http://evnono.local/x", ConnectSettings.Endpoint("http://evnono.local:80/x").AbsoluteUri);
        Assert.Equal("http://[::1]:65400/api/Receipt", ConnectSettings.Endpoint("[::1]").AbsoluteUri);
        // The empty string, a non-http scheme, user info and a query are each expected to throw.
        foreach (var bad in new[] { "", "ftp://evnono.local", "http://u:p@evnono.local", "evnono.local/?a=1" })
            Assert.Throws<ArgumentException>(() => ConnectSettings.Endpoint(bad));

        // The host comes from the trimmed input, and the template's scheme, port and path are
        // kept. When the input has its own port, the expected result is plain http with that port
        // and /api/Receipt.
        Assert.Equal("https://other.local:8443/v4/Receipt", ConnectSettings.EndpointForInput(" other.local ", "https://evnono.local:8443/v4/Receipt").AbsoluteUri);
        Assert.Equal("http://other.local:7000/api/Receipt", ConnectSettings.EndpointForInput("other.local:7000", "https://evnono.local:8443/v4/Receipt").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:65400/api/Receipt", ConnectSettings.EndpointForInput("127.0.0.1").AbsoluteUri);
        Assert.Throws<ArgumentException>(() => ConnectSettings.EndpointForInput("bad host"));
    }

    [Fact]
    public void FiscalCommandsBuildCashTargetAndResponses()
    {
        // Lei become whole bani: 12.5 gives 1250. 21,474,836.47 gives 2147483647, the largest
        // amount accepted. Zero, negative amounts, a third decimal place and anything above that
        // limit are rejected.
        Assert.Equal("I^1250", FiscalCommands.Cash(true, 12.5M));
        Assert.Equal("O^2147483647", FiscalCommands.Cash(false, 21_474_836.47M));
        foreach (var bad in new[] { 0M, -1M, 1.005M, 21_474_836.48M })
            Assert.Throws<ArgumentException>(() => FiscalCommands.Cash(true, bad));

        // Device 0 leaves the commands unchanged. A positive device prepends ID^n, and a negative
        // one throws.
        Assert.Equal(["STATUS^"], FiscalCommands.Target(["STATUS^"], 0));
        Assert.Equal(["ID^3", "X^"], FiscalCommands.Target(["X^"], 3));
        Assert.Throws<ArgumentException>(() => FiscalCommands.Target(["X^"], -1));

        // Read-only means every command only queries: STATUS behind an ID^ prefix, or an MF saved
        // to a file (fisier). Printing (imprimat) or adding X^ makes the batch not read-only.
        Assert.True(FiscalCommands.IsReadOnly(["ID^3", "STATUS^"]));
        Assert.True(FiscalCommands.IsReadOnly(["MF^1^2^fisier^sumar^c"]));
        Assert.False(FiscalCommands.IsReadOnly(["MF^1^2^imprimat^sumar"]));
        Assert.False(FiscalCommands.IsReadOnly(["STATUS^", "X^"]));

        // The CRLF inside ErrorInfo is expected to come out as two spaces, so each field stays on
        // its own line.
        Assert.Equal("BONOK=0\r\nERRCODE=7\r\nERRINFO=a  b", FiscalCommands.ResponseText(new ApiReply(false, ErrorCode: "7", ErrorInfo: "a\r\nb")));
    }

    [Fact]
    public void ReportOptionsBuildCaretCommandsAndReadSelections()
    {
        var day = new DateTime(2026, 3, 4, 10, 5, 0);
        // Example: Z numbers 3 and 7 to a file, detailed, give MF^3^7^fisier^detaliat^ and then
        // the path. Dates are written as dd/MM/yyyy HH:mm:ss, and printing adds imprimat.
        Assert.Equal("MF^3^7^fisier^detaliat^c:\\r", new ReportOptions("MF", true, day, day, 3, 7, Detailed: true, OutputPath: "c:\\r").Build());
        Assert.Equal("JE^04/03/2026 10:05:00^04/03/2026 10:05:00^imprimat", new ReportOptions("JE", false, day, day, Print: true).Build());
        Assert.Equal("RF^1^2^out", new ReportOptions("RF", true, day, day, 1, 2, OutputPath: "out").Build());
        // Each is rejected: printing an RF, a first Z above the last, a caret in the output path,
        // and printing with UseTime.
        Assert.Throws<ArgumentException>(() => new ReportOptions("RF", true, day, day, Print: true).Build());
        Assert.Throws<ArgumentException>(() => new ReportOptions("MF", true, day, day, 2, 1, Print: true).Build());
        Assert.Throws<ArgumentException>(() => new ReportOptions("JE", true, day, day, OutputPath: "a^b").Build());
        Assert.Throws<ArgumentException>(() => new ReportOptions("JE", false, day, day, Print: true, UseTime: true).Build());

        // JE maps to ReadText. With UseTime, both ends keep their time of day in ISO form.
        var read = new ReportOptions("JE", false, day, day.AddHours(2), UseTime: true, DocumentType: 2).ReadSelection();
        Assert.Equal(new ReportReadSelection("ReadText", "Date", "2026-03-04T10:05:00", "2026-03-04T12:05:00", 1, 1, false, true, 2), read);
        // Without UseTime, From is the first day's midnight even when To is an hour earlier,
        // because only whole days count.
        Assert.Equal("2026-03-04T00:00:00", new ReportOptions("MF", false, day, day.AddHours(-1)).ReadSelection().From);
        Assert.Equal("Receipt", new ReportOptions("JE", true, day, day, 4, 9, SelectionMode: "Receipt").ReadSelection().Mode);
        // Receipt mode is expected for JE only, so MF with it throws. Print has no read selection,
        // and a UseTime range ending before it starts throws.
        Assert.Throws<ArgumentException>(() => new ReportOptions("MF", true, day, day, SelectionMode: "Receipt").ReadSelection());
        Assert.Throws<ArgumentException>(() => new ReportOptions("MF", true, day, day, Print: true).ReadSelection());
        Assert.Throws<ArgumentException>(() => new ReportOptions("JE", false, day, day.AddHours(-1), UseTime: true).ReadSelection());
    }

    [Fact]
    public void AnafSelectionTakesWholeDaysOrZNumbers()
    {
        var day = new DateTime(2026, 3, 4, 10, 5, 0);
        // Example: 4 March 10:05 to 5 March gives From 2026-03-04T00:00:00 and To
        // 2026-03-05T00:00:00. Z mode leaves both dates null.
        Assert.Equal(new AnafReadSelection("Date", "2026-03-04T00:00:00", "2026-03-05T00:00:00", 1, 1), AnafDownload.Selection(new ReportOptions("RF", false, day, day.AddDays(1))));
        Assert.Equal(new AnafReadSelection("Z", null, null, 2, 5), AnafDownload.Selection(new ReportOptions("RF", true, day, day, 2, 5)));
        // Only RF is accepted, an end day before the start day throws, and a blank local folder
        // throws.
        Assert.Throws<ArgumentException>(() => AnafDownload.Selection(new ReportOptions("MF", true, day, day)));
        Assert.Throws<ArgumentException>(() => AnafDownload.Selection(new ReportOptions("RF", false, day, day.AddDays(-1))));
        Assert.Throws<ArgumentException>(() => AnafDownload.ValidateLocalFolder(" "));
    }

    [Fact]
    public void ExportNamesAreSafeAndDescribeTheRange()
    {
        var day = new DateTime(2026, 3, 4, 10, 5, 0);
        var byTime = new ReportOptions("JE", false, day, day.AddHours(1), UseTime: true).ReadSelection();
        // A device name of " .." is expected to fall back to ID-4. An empty name with device 0
        // gives EvnoNo, ".TXT" is lowered to .txt, and "SN/1" becomes SN-1.
        Assert.Equal("JE_ID-4_2026-03-04_100500_2026-03-04_110500.txt", ReportExportName.Read("JE", byTime, " ..", 4));
        Assert.Equal("JE_EvnoNo_Bon2-Bon3.txt", ReportExportName.Read("JE", new ReportOptions("JE", true, day, day, 2, 3, SelectionMode: "Receipt").ReadSelection(), "", 0, ".TXT"));
        Assert.Equal("ANAF_SN-1_2026-03-04_2026-03-04.zip", ReportExportName.Anaf(new ReportOptions("RF", false, day, day), "SN/1", 0));
        Assert.Throws<ArgumentException>(() => ReportExportName.Read("JE", byTime, "", 0, ".t/x"));
    }

    [Fact]
    public void ReportResultTextShowsTheTextOrTheErrorWithHint()
    {
        // The command name decides which failure text Display uses: the MF one adds a code line
        // and a hint, while a JE with an empty reply gets a fixed sentence.
        Transaction Result(Outcome outcome, ApiReply reply, string command = "MF JSON") => new("1", DateTimeOffset.Now, "s", "e", [command], outcome, reply);
        Assert.Equal("raport", ReportResultText.Display(Result(Outcome.Accepted, new ApiReply(true, ReceiptInfo: "raport"))));
        // With no ReceiptInfo, the raw response is shown instead.
        Assert.Equal("{}", ReportResultText.Display(Result(Outcome.Accepted, new ApiReply(true, RawResponse: "{}"))));
        var mf = ReportResultText.Display(Result(Outcome.Rejected, new ApiReply(false, ErrorCode: "E", ErrorInfo: "Eroare 101004")));
        Assert.StartsWith("Eroare 101004\r\nCod: E\r\n\r\nEchipamentul a respins", mf);
        Assert.Equal("Raportul nu a putut fi citit.", ReportResultText.Display(Result(Outcome.Rejected, new ApiReply(false), "JE JSON")));
    }
}
