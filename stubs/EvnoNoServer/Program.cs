// A stand-in for the EvnoNo API server and the fiscal cash registers it drives, for running and
// testing EvnoNo.Connect where neither can be had. It keeps each register in memory (open receipt,
// receipts, cash drawer, Z reports, journal) and answers the routes that FiscalApiClient calls.
// Options: --urls http://127.0.0.1:65400, --token <API token>, --devices 1:SN0001,2:SN0002.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:65400");
var app = builder.Build();
var token = app.Configuration["token"];
var registers = (app.Configuration["devices"] ?? "1:EVN0000001").Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(d => d.Split(':')).Select(p => new Register(int.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 ? p[1] : "EVN" + p[0]))
    .ToDictionary(r => r.Id);
var gate = new object();

app.Use(async (context, next) =>
{
    var headers = context.Request.Headers;
    if (!string.IsNullOrEmpty(token) && headers.Authorization != "Bearer " + token && headers["X-EvnoNo-Token"] != token)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

Register? Find(int id) => id == 0 ? registers.Values.MinBy(r => r.Id) : registers.GetValueOrDefault(id);

app.MapPost("/api/Receipt", ([Microsoft.AspNetCore.Mvc.FromBody] string[] commands) =>
{
    lock (gate)
    {
        var work = commands.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
        var id = 0;
        if (work.Count > 0 && work[0].StartsWith("ID^", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(work[0][3..], NumberStyles.None, CultureInfo.InvariantCulture, out id)) return Fail(101002, "ID-ul echipamentului este invalid.");
            work.RemoveAt(0);
        }
        var register = Find(id);
        if (register is null) return Fail(101005, $"Echipamentul {id} nu există.");
        if (work.Count == 0) return Fail(101002, "Nicio comandă de executat.");
        var info = new StringBuilder();
        var number = "";
        foreach (var command in work)
        {
            try
            {
                var (text, receipt) = register.Run(command);
                if (text.Length > 0) info.AppendLine(text);
                if (receipt is not null) number = receipt.Value.ToString(CultureInfo.InvariantCulture);
            }
            catch (FiscalError error) { return Fail(error.Code, error.Message); }
        }
        return Results.Json(new { ReceiptStatus = true, ReceiptNumber = number, ErrorCode = "", ErrorInfo = "", ReceiptInfo = info.ToString().TrimEnd() });
    }
});

app.MapGet("/api/devices", () => registers.Values.OrderBy(r => r.Id).Select(r => new { DeviceId = r.Id, r.SerialNumber }));
app.MapGet("/api/devices/{id:int}", (int id) => registers.TryGetValue(id, out var r) ? Results.Json(new { DeviceId = r.Id, r.SerialNumber }) : Results.NotFound());

app.MapPost("/api/devices/{id:int}/{kind:regex(^(mf|je)$)}", (int id, string kind, ReportRequest request) =>
{
    if (!registers.TryGetValue(id, out var register)) return Results.NotFound();
    lock (gate)
    {
        try
        {
            return Results.Json(new { Succes = true, Info = kind == "mf" ? register.FiscalMemory(request.Zs(register), request.Detailed) : register.JournalText(request) });
        }
        catch (FiscalError error) { return Results.Json(new { Succes = false, Info = "", ErrorCode = error.Code.ToString(CultureInfo.InvariantCulture), ErrorInfo = Register.ErrorText(error) }); }
    }
});

app.MapPost("/api/devices/{id:int}/anaf", (int id, ReportRequest request) =>
{
    if (!registers.TryGetValue(id, out var register)) return Results.NotFound();
    lock (gate)
    {
        try
        {
            var zs = request.Zs(register);
            using var output = new MemoryStream();
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                foreach (var z in zs)
                    using (var writer = new StreamWriter(zip.CreateEntry($"Z_{register.SerialNumber}_{z.Number:0000}.xml").Open()))
                        writer.Write(z.Xml(register.SerialNumber));
            return Results.File(output.ToArray(), "application/zip");
        }
        catch (FiscalError error) { return Results.Json(new { ErrorCode = error.Code.ToString(CultureInfo.InvariantCulture), ErrorInfo = Register.ErrorText(error) }, statusCode: 400); }
    }
});

app.Run();

static IResult Fail(int code, string message) => Results.Json(new { ReceiptStatus = false, ReceiptNumber = "", ErrorCode = code.ToString(CultureInfo.InvariantCulture), ErrorInfo = Register.ErrorText(new FiscalError(code, message)), ReceiptInfo = "" });

sealed class FiscalError(int code, string message) : Exception(message) { public int Code { get; } = code; }

/// <summary>Mode Date, Z or Receipt; From/To as yyyy-MM-ddTHH:mm:ss; DocumentType 0 all, 1 receipts,
/// 2 X reports, 3 Z reports, 4 cash in/out.</summary>
sealed record ReportRequest(string? Mode, string? From, string? To, int First, int Last, bool Detailed, bool UseTime, int DocumentType)
{
    public (DateTime From, DateTime To) Dates()
    {
        if (!DateTime.TryParse(From, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) || !DateTime.TryParse(To, CultureInfo.InvariantCulture, DateTimeStyles.None, out var to) || to < from)
            throw new FiscalError(101002, "Interval de date invalid.");
        return UseTime ? (from, to) : (from.Date, to.Date.AddDays(1).AddTicks(-1));
    }

    public List<ZReport> Zs(Register register)
    {
        var zs = Mode switch
        {
            "Z" => register.Zs.Where(z => z.Number >= First && z.Number <= Last).ToList(),
            "Date" => Dates() is var (from, to) ? register.Zs.Where(z => z.Closed >= from && z.Closed <= to).ToList() : [],
            _ => throw new FiscalError(101002, "Selecție de raport invalidă.")
        };
        return zs.Count > 0 ? zs : throw new FiscalError(101004, "Nu există rapoarte Z în intervalul selectat.");
    }
}

record struct Line(string Name, long Price, decimal Quantity) { public long Amount => (long)Math.Round(Price * Quantity); }
sealed record Entry(DateTime Time, int Z, int Type, int? Receipt, string Text);
sealed record ZReport(int Number, DateTime Closed, int Receipts, long Sales, long CashIn, long CashOut, long Drawer)
{
    public string Xml(string serial) => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<RaportZ serie=\"{serial}\" numar=\"{Number}\" data=\"{Closed:yyyy-MM-ddTHH:mm:ss}\">\n  <Bonuri>{Receipts}</Bonuri>\n  <TotalVanzari>{Register.Lei(Sales)}</TotalVanzari>\n  <IntrariNumerar>{Register.Lei(CashIn)}</IntrariNumerar>\n  <IesiriNumerar>{Register.Lei(CashOut)}</IesiriNumerar>\n  <Sertar>{Register.Lei(Drawer)}</Sertar>\n</RaportZ>\n";
}

/// <summary>One cash register. Sale line S^name^price in bani^quantity, payment P^type^amount in bani
/// (type 1 cash, 2 card), VB^ cancels the open receipt, I^/O^ cash in and out in bani, X^, Z^,
/// MF^a^b^imprimat^sumar|detaliat and JE^a^b^imprimat by Z numbers or dd/MM/yyyy HH:mm:ss dates.</summary>
sealed class Register(int id, string serial)
{
    public int Id { get; } = id;
    public string SerialNumber { get; } = serial;
    public List<ZReport> Zs { get; } = [];
    private readonly List<Entry> journal = [];
    private List<Line>? open;
    private long paid, paidCash, drawer, sales, cashIn, cashOut;
    private int receiptNumber, dayReceipts;
    private int Day => Zs.Count + 1;

    public static string Lei(long bani) => (bani / 100m).ToString("0.00", CultureInfo.GetCultureInfo("ro-RO"));
    public static string ErrorText(FiscalError error) => $"Eroare {error.Code}: {error.Message}";

    private static long Bani(string[] f, int index) =>
        f.Length > index && long.TryParse(f[index], NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : throw new FiscalError(101002, "Sumă invalidă.");

    private void NoOpenReceipt() { if (open is not null) throw new FiscalError(101003, "Există un bon deschis."); }

    private void Log(int type, int? receipt, string text) => journal.Add(new Entry(DateTime.Now, Day, type, receipt, text));

    public (string Text, int? Receipt) Run(string command)
    {
        var f = command.Split('^');
        switch (f[0].ToUpperInvariant())
        {
            case "STATUS":
                return ($"Serie: {SerialNumber}\nBon deschis: {(open is null ? "nu" : "da")}\nNumerar în sertar: {Lei(drawer)} lei\nUltimul Z: {Zs.Count}", null);
            case "S":
                if (f.Length < 4 || f[1].Trim().Length == 0 || !decimal.TryParse(f[3], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
                    throw new FiscalError(101002, "Linie de vânzare invalidă.");
                if (paid > 0) throw new FiscalError(101006, "Bonul este în curs de plată.");
                (open ??= []).Add(new Line(f[1].Trim(), Bani(f, 2), quantity));
                return ("", null);
            case "P":
                if (open is null) throw new FiscalError(101007, "Nu există un bon deschis.");
                var amount = Bani(f, 2);
                var total = open.Sum(l => l.Amount);
                if (f.Length < 2 || f[1] is not ("1" or "2")) throw new FiscalError(101002, "Tip de plată invalid.");
                if (f[1] == "2" && paid + amount > total) throw new FiscalError(101008, "Plata cu cardul depășește totalul.");
                paid += amount;
                if (f[1] == "1") paidCash += amount;
                if (paid < total) return ("", null);
                var change = paid - total;
                drawer += paidCash - change;
                sales += total;
                dayReceipts++;
                receiptNumber++;
                Log(1, receiptNumber, $"BON FISCAL {receiptNumber}\n" + string.Join("\n", open.Select(l => $"  {l.Name} {l.Quantity.ToString(CultureInfo.InvariantCulture)} x {Lei(l.Price)} = {Lei(l.Amount)}")) + $"\n  TOTAL {Lei(total)} lei, rest {Lei(change)} lei");
                open = null; paid = paidCash = 0;
                return ($"Bon {receiptNumber}: total {Lei(total)} lei, rest {Lei(change)} lei", receiptNumber);
            case "VB":
                if (open is null) throw new FiscalError(101007, "Nu există un bon deschis.");
                open = null; paid = paidCash = 0;
                return ("Bonul deschis a fost anulat.", null);
            case "I" or "O":
                NoOpenReceipt();
                var cash = Bani(f, 1);
                if (f[0] == "O" && cash > drawer) throw new FiscalError(101009, $"Numerar insuficient în sertar ({Lei(drawer)} lei).");
                if (f[0] == "I") { drawer += cash; cashIn += cash; } else { drawer -= cash; cashOut += cash; }
                Log(4, null, $"{(f[0] == "I" ? "INTRODUCERE" : "EXTRAGERE")} NUMERAR {Lei(cash)} lei");
                return ($"{(f[0] == "I" ? "Introdus" : "Extras")}: {Lei(cash)} lei. Numerar în sertar: {Lei(drawer)} lei", null);
            case "X":
                NoOpenReceipt();
                Log(2, null, "RAPORT X\n" + DayText());
                return ("RAPORT X\n" + DayText(), null);
            case "Z":
                NoOpenReceipt();
                var report = "RAPORT Z " + Day + "\n" + DayText();
                Log(3, null, report);
                Zs.Add(new ZReport(Day, DateTime.Now, dayReceipts, sales, cashIn, cashOut, drawer));
                dayReceipts = 0; sales = cashIn = cashOut = 0;
                return (report, null);
            case "MF" or "JE":
                if (f.Length < 4 || f[3] != "imprimat") throw new FiscalError(101010, "Serverul poate doar tipări acest raport.");
                var request = f[1].Contains('/')
                    ? new ReportRequest("Date", Date(f[1]), Date(f[2]), 1, 1, f.Length > 4 && f[4] == "detaliat", true, 0)
                    : new ReportRequest("Z", null, null, Number(f[1]), Number(f[2]), f.Length > 4 && f[4] == "detaliat", false, 0);
                return (f[0] == "MF" ? FiscalMemory(request.Zs(this), request.Detailed) : JournalText(request), null);
            default:
                throw new FiscalError(101001, $"Comandă necunoscută: {f[0]}.");
        }
    }

    private static string Date(string text) => DateTime.TryParseExact(text, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
        ? value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : throw new FiscalError(101002, "Dată invalidă.");
    private static int Number(string text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : throw new FiscalError(101002, "Număr Z invalid.");

    private string DayText() => $"  Bonuri: {dayReceipts}\n  Vânzări: {Lei(sales)} lei\n  Intrări numerar: {Lei(cashIn)} lei\n  Ieșiri numerar: {Lei(cashOut)} lei\n  Numerar în sertar: {Lei(drawer)} lei";

    public string FiscalMemory(List<ZReport> zs, bool detailed) => $"MEMORIE FISCALĂ {SerialNumber}\n" + string.Join("\n", zs.Select(z =>
        $"Z {z.Number} · {z.Closed:dd.MM.yyyy HH:mm} · vânzări {Lei(z.Sales)} lei" + (detailed ? $"\n  bonuri {z.Receipts}, intrări {Lei(z.CashIn)} lei, ieșiri {Lei(z.CashOut)} lei, sertar {Lei(z.Drawer)} lei" : ""))) + $"\nTotal: {Lei(zs.Sum(z => z.Sales))} lei";

    public string JournalText(ReportRequest request)
    {
        IEnumerable<Entry> entries = request.Mode switch
        {
            "Z" => journal.Where(e => e.Z >= request.First && e.Z <= request.Last),
            "Receipt" => journal.Where(e => e.Receipt >= request.First && e.Receipt <= request.Last),
            "Date" => request.Dates() is var (from, to) ? journal.Where(e => e.Time >= from && e.Time <= to) : [],
            _ => throw new FiscalError(101002, "Selecție de raport invalidă.")
        };
        var list = entries.Where(e => request.DocumentType == 0 || e.Type == request.DocumentType).ToList();
        if (list.Count == 0) throw new FiscalError(101004, "Jurnalul nu conține documente în intervalul selectat.");
        return $"JURNAL ELECTRONIC {SerialNumber}\n" + string.Join("\n", list.Select(e => $"{e.Time:dd.MM.yyyy HH:mm:ss} · Z {e.Z}\n{e.Text}"));
    }
}
