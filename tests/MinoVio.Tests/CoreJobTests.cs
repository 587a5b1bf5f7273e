/*
 * Tests CommandService against a FakeHandler that receives every HTTP request in place of a
 * server, so each test decides the reply or throws to imitate a network failure. Each test gets
 * its own TempFolder and a ConnectStore in it, and the assertions read back what the store saved.
 * The tests cover the transaction saved before sending and the outcome after it, reconciliation,
 * the folder bridge that turns dropped text files into sends, report reads, ANAF exports, and the
 * protected token file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MinoVio.Core;
using Xunit;

namespace MinoVio.Tests;

public class CoreJobTests
{
    /// <summary>
    /// A bare host; CoreRuleTests expects Endpoint to add the http scheme, port 65400 and
    /// /api/Receipt to it.
    /// </summary>
    private static readonly Uri Endpoint = ConnectSettings.Endpoint("127.0.0.1");

    /// <summary>
    /// Every request the service makes goes to answer, and its return value or exception is what
    /// the service sees.
    /// </summary>
    private static CommandService Service(ConnectStore store, Func<HttpRequestMessage, HttpResponseMessage> answer)
        => new(new FiscalApiClient(new HttpClient(new FakeHandler(answer))), store);

    [Fact]
    public async Task SendingJournalsFirstThenRecordsTheOutcome()
    {
        using var folder = new TempFolder();
        var store = new ConnectStore(folder.Path);
        // Assigned only on the first request, by ??=, from the one transaction then in the store,
        // so the first assertion shows the record was already saved as Sending before the request
        // went out.
        Outcome? seenWhileSending = null;
        // reply and failure are captured by the handler, so changing them between calls changes
        // how the same service is answered.
        string reply = "{\"ReceiptStatus\":true,\"ReceiptNumber\":\"7\",\"ReceiptInfo\":\"OK\"}";
        Exception failure = null;
        var service = Service(store, request =>
        {
            seenWhileSending ??= store.ReadTransactions().Single().Outcome;
            if (failure is not null) throw failure;
            return FakeHandler.Json(reply);
        });

        var status = await service.ExecuteAsync(Endpoint, ["STATUS^"], "Status");
        Assert.Equal(Outcome.Sending, seenWhileSending);
        Assert.Equal(Outcome.Accepted, status.Outcome);
        Assert.Equal("7", status.Reply!.ReceiptNumber);
        Assert.Equal(Outcome.Accepted, store.ReadTransactions().Single().Outcome);

        // A false status with a numeric error code is expected to end as Rejected.
        reply = "{\"ReceiptStatus\":false,\"ErrorCode\":\"101004\",\"ErrorInfo\":\"Refuzat\"}";
        Assert.Equal(Outcome.Rejected, (await service.ExecuteAsync(Endpoint, ["Z^"], "Z")).Outcome);

        // A false status whose code is UNKNOWN_STATE is expected to end as Unknown and be flagged
        // for review.
        reply = "{\"ReceiptStatus\":false,\"ErrorCode\":\"UNKNOWN_STATE\"}";
        var unknown = await service.ExecuteAsync(Endpoint, ["Z^"], "Z");
        Assert.Equal(Outcome.Unknown, unknown.Outcome);
        Assert.True(unknown.NeedsReview);

        // Once the transport throws, a cash-in ends as Unknown. A status query, which IsReadOnly
        // accepts even with its ID^ prefix, is instead expected to be Rejected with the
        // CONNECTION_ERROR code.
        failure = new HttpRequestException("refused");
        Assert.Equal(Outcome.Unknown, (await service.ExecuteAsync(Endpoint, ["I^100"], "+")).Outcome);
        var readOnly = await service.ExecuteAsync(Endpoint, ["ID^2", "STATUS^"], "Status");
        Assert.Equal(Outcome.Rejected, readOnly.Outcome);
        Assert.Equal("CONNECTION_ERROR", readOnly.Reply!.ErrorCode);
    }

    [Fact]
    public async Task ReconcilingMarksATransactionThatNeedsReview()
    {
        using var folder = new TempFolder();
        var store = new ConnectStore(folder.Path);
        var service = Service(store, _ => throw new HttpRequestException("timeout"));
        // A cancel command that times out is expected to end flagged for review.
        var sent = await service.ExecuteAsync(Endpoint, ["VB^"], "Anulare");
        Assert.True(sent.NeedsReview);

        // Reconciling sets the outcome to Reconciled and clears the flag. A second reconcile of
        // the same transaction is expected to throw.
        await service.ReconcileAsync(sent.Id);
        var saved = store.ReadTransactions().Single();
        Assert.Equal(Outcome.Reconciled, saved.Outcome);
        Assert.False(saved.NeedsReview);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReconcileAsync(sent.Id));
    }

    [Fact]
    public async Task FolderBridgeSendsReceiptFilesAndWritesResponses()
    {
        using var folder = new TempFolder();
        var store = new ConnectStore(Path.Combine(folder.Path, "data"));
        var folders = BridgeFolders.FromRoot(Path.Combine(folder.Path, "bridge"));
        folders.EnsureCreated();
        string[]? sent = null;
        var service = Service(store, request =>
        {
            // The request body is a JSON array of command strings. A batch containing VB^ throws,
            // so b.txt is sent but no reply comes back.
            sent = System.Text.Json.JsonSerializer.Deserialize<string[]>(request.Content!.ReadAsStringAsync().Result);
            return sent!.Contains("VB^")
                ? throw new HttpRequestException("lost")
                : FakeHandler.Json("{\"ReceiptStatus\":true,\"ReceiptNumber\":\"12\"}");
        });
        var bridge = new FolderBridge(service);
        // Writes a receipt file and sets its last write time one minute in the past.
        void Drop(string name, string text)
        {
            var path = Path.Combine(folders.Receipt, name);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        }
        // The leading byte order mark, the CRLF endings and the blank line are still expected to
        // give a successful response file for a.txt.
        Drop("a.txt", "\uFEFFS^Pâine^250^1\r\n\r\nP^1^250\r\n");
        Drop("b.txt", "VB^\n");
        using var stop = new CancellationTokenSource();
        // RunAsync keeps running until cancelled. The handler cancels once History holds two
        // folders, one for each dropped file, so the run ends in OperationCanceledException.
        bridge.Message += _ => { if (Directory.GetDirectories(folders.History).Length == 2) stop.Cancel(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => bridge.RunAsync(folders, Endpoint, "", stop.Token));

        Assert.Equal("BONOK=1\r\nNRBON=12", File.ReadAllText(Path.Combine(folders.Response, "a.txt")));
        // The lost send leaves no response file for b.txt, but it is still moved out of Receipt
        // and Processing into History.
        Assert.False(File.Exists(Path.Combine(folders.Response, "b.txt")));
        Assert.Empty(Directory.GetFiles(folders.Receipt, "*.txt"));
        Assert.Empty(Directory.GetDirectories(folders.Processing));
        // Each History folder is expected to hold the claimed file plus a result.json.
        var claims = Directory.GetDirectories(folders.History).Select(d => Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(n => n).ToArray()).ToArray();
        Assert.Contains(claims, files => files.SequenceEqual(["a.txt", "result.json"]));
        Assert.Contains(claims, files => files.SequenceEqual(["b.txt", "result.json"]));
        Assert.Equal(2, store.ReadTransactions().Count(t => t.Source.StartsWith("Fișier: ")));
    }

    [Fact]
    public async Task ReportReadPicksTheLowestDeviceAndNamesTheExport()
    {
        using var folder = new TempFolder();
        string? route = null, body = null;
        // GET answers with devices 5 and 3. Passing device 0 to ReadReportAsync is expected to
        // pick the lowest id, 3, as the route shows.
        var service = Service(new ConnectStore(folder.Path), request =>
        {
            if (request.Method == HttpMethod.Get)
                return FakeHandler.Json("[{\"DeviceId\":5,\"SerialNumber\":\"B\"},{\"DeviceId\":3,\"SerialNumber\":\"AB 12/3\"}]");
            route = request.RequestUri!.AbsolutePath;
            body = request.Content!.ReadAsStringAsync().Result;
            return FakeHandler.Json("{\"Succes\":true,\"Info\":\"Raport MF\"}");
        });
        // The second argument true selects by Z numbers, 3 to 7, which is why the body carries
        // Mode "Z".
        var options = new ReportOptions("MF", true, DateTime.Today, DateTime.Today, 3, 7);

        var result = await service.ReadReportAsync(Endpoint, options, 0);
        Assert.Equal("/api/devices/3/mf", route);
        Assert.Contains("\"Mode\": \"Z\"", body);
        Assert.Equal(Outcome.Accepted, result.Outcome);
        Assert.True(result.ReadOnly);
        Assert.Equal("Raport MF", ReportResultText.Display(result));
        // Serial "AB 12/3" is expected to appear as "AB-12-3" in the file name, with the space and
        // the slash each replaced by a dash.
        Assert.Equal("MF_AB-12-3_Z3-Z7.txt", result.Reply!.ExportFileName);
    }

    /// <summary>
    /// Builds an archive whose entries each hold "date " followed by the entry's name. It is
    /// created with leaveOpen true so that ToArray runs after the archive has been disposed and
    /// flushed.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var name in names)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("date " + name);
        return output.ToArray();
    }

    [Fact]
    public async Task AnafExportSavesAndExtractsTheArchiveIntoItsOwnFolder()
    {
        using var folder = new TempFolder();
        // Entries are stored Z2 first, yet the saved list asserted below names Z1 before Z2.
        var zip = Zip("Z2.xml", "Z1.xml");
        bool fail = false;
        var service = Service(new ConnectStore(Path.Combine(folder.Path, "data")), request =>
        {
            if (request.Method == HttpMethod.Get) return FakeHandler.Json("{\"DeviceId\":4,\"SerialNumber\":\"SN1\"}");
            if (fail) return FakeHandler.Json("{\"ErrorCode\":\"NO_Z\",\"ErrorInfo\":\"Nu există rapoarte Z\"}", HttpStatusCode.BadRequest);
            var content = new ByteArrayContent(zip);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        var output = Path.Combine(folder.Path, "anaf");
        // OutputPath is a parent folder. The export goes into a subfolder named after the serial
        // and the Z range, holding both the zip and its extracted files.
        var options = new ReportOptions("RF", true, DateTime.Today, DateTime.Today, 1, 2, OutputPath: output);
        var stages = new System.Collections.Concurrent.ConcurrentQueue<AnafTransferStage>();

        var result = await service.ExportAnafAsync(Endpoint, options, 4, progress: new SyncProgress<AnafTransferProgress>(p => stages.Enqueue(p.Stage)));
        Assert.Equal(Outcome.Accepted, result.Outcome);
        var saved = Path.Combine(output, "ANAF_SN1_Z1-Z2");
        Assert.Equal(saved, result.Reply!.ExportFolder);
        Assert.Equal("ANAF_SN1_Z1-Z2.zip", result.Reply.ExportFileName);
        Assert.EndsWith("Salvat · Z1.xml\r\nSalvat · Z2.xml\r\nSalvat · ANAF_SN1_Z1-Z2.zip", result.Reply.ReceiptInfo);
        Assert.Equal("date Z1.xml", File.ReadAllText(Path.Combine(saved, "Z1.xml")));
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(saved, "ANAF_SN1_Z1-Z2.zip")));
        Assert.Equal(AnafTransferStage.Completed, stages.Last());

        // An HTTP 400 with a JSON error is expected to give Rejected with that code, and no second
        // folder is created under output.
        fail = true;
        var refused = await service.ExportAnafAsync(Endpoint, options with { First = 9, Last = 9 }, 4);
        Assert.Equal(Outcome.Rejected, refused.Outcome);
        Assert.Equal("NO_Z", refused.Reply!.ErrorCode);
        Assert.Single(Directory.GetDirectories(output));
    }

    [Fact]
    public void TokenStoreKeepsTheTokenProtected()
    {
        using var folder = new TempFolder();
        // Read gives null before any Save. Separate instances share the same token.dat, and the
        // token does not appear as plain text in that file.
        Assert.Null(new TokenStore(folder.Path).Read());
        new TokenStore(folder.Path).Save("secret-token");
        Assert.Equal("secret-token", new TokenStore(folder.Path).Read());
        Assert.DoesNotContain("secret-token", File.ReadAllText(Path.Combine(folder.Path, "token.dat")));
    }
}
