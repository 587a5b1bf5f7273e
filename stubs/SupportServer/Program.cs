// A stand-in for the EvnoNo support server (the technical-tickets API that the program's support
// page posts to and refreshes from), for running EvnoNo.Connect where the real one can't be had.
// HTTPS only. Each ticket is a JSON file in the data folder (with the zip it carried beside it):
// support answers a ticket by editing that file's "status" and "reply".
// Options: --urls https://localhost:65443, --key <diagnostics key> (required), --data <folder>.
// On first start it makes a CA and a server certificate for localhost and 127.0.0.1 in
// <data>/certs; trust ca.crt as the README says.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var key = builder.Configuration["key"] is { Length: > 0 } configured ? configured : throw new InvalidOperationException("Start with --key <diagnostics key>.");
var data = Path.GetFullPath(builder.Configuration["data"] ?? "support-data");
Directory.CreateDirectory(data);
var certificate = Certificates.Load(Path.Combine(data, "certs"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("https://localhost:65443");
var app = builder.Build();
var gate = new object();
const string Route = "/api/interactions/technical-tickets";

string TicketPath(long number) => Path.Combine(data, $"ticket-{number}.json");
IEnumerable<JsonObject> Tickets() => Directory.EnumerateFiles(data, "ticket-*.json").Select(p => JsonNode.Parse(File.ReadAllText(p))!.AsObject());

app.MapPost(Route, async (HttpRequest request) =>
{
    if (request.Headers["X-Crm-Application"] != "evnono") return Results.StatusCode(403);
    if (request.Headers["X-Crm-Diagnostics-Key"] != key) return Results.StatusCode(401);
    if (!request.HasFormContentType) return Results.BadRequest();
    var form = await request.ReadFormAsync();
    if (string.IsNullOrWhiteSpace(form["Description"])) return Results.BadRequest();
    var id = Guid.TryParse(form["ClientTicketId"], out var clientId) ? clientId : Guid.NewGuid();
    var access = form["AccessToken"].ToString();
    var file = form.Files["files"];
    lock (gate)
    {
        var number = Tickets().Select(t => (long)t["ticketNumber"]!).DefaultIfEmpty(0).Max() + 1;
        var ticket = new JsonObject
        {
            ["id"] = id.ToString(),
            ["ticketNumber"] = number,
            ["status"] = "Nou",
            ["reply"] = "",
            ["accessToken"] = access,
            ["received"] = DateTime.UtcNow.ToString("O"),
            ["fields"] = new JsonObject(form.Where(f => f.Key != "AccessToken").Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value.ToString()))),
            ["file"] = file is null ? null : $"ticket-{number}.zip"
        };
        if (file is not null) using (var output = File.Create(Path.Combine(data, $"ticket-{number}.zip"))) file.CopyTo(output);
        File.WriteAllText(TicketPath(number), ticket.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return Results.Json(new { id, ticketNumber = number, clientAccess = access.Length > 0 }, statusCode: 201);
    }
});

app.MapGet(Route + "/{id:guid}", (Guid id, HttpRequest request) =>
{
    var token = request.Headers["X-Crm-Ticket-Token"].ToString();
    var ticket = Tickets().FirstOrDefault(t => (string?)t["id"] == id.ToString() && token.Length > 0 && (string?)t["accessToken"] == token);
    return ticket is null ? Results.NotFound()
        : Results.Json(new { id, ticketNumber = (long)ticket["ticketNumber"]!, status = (string?)ticket["status"], reply = (string?)ticket["reply"] });
});

app.Run();

static class Certificates
{
    /// <summary>Loads the server certificate, making a CA (ca.crt) and a server certificate signed by
    /// it for localhost and 127.0.0.1 the first time.</summary>
    public static X509Certificate2 Load(string folder)
    {
        var pfx = Path.Combine(folder, "server.pfx");
        if (!File.Exists(pfx))
        {
            Directory.CreateDirectory(folder);
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=EvnoNo support stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            using var serverKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            var serial = RandomNumberGenerator.GetBytes(12);
            using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), serial);
            using var server = signed.CopyWithPrivateKey(serverKey);
            File.WriteAllBytes(pfx, server.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(folder, "ca.crt"), ca.ExportCertificatePem() + "\n");
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
