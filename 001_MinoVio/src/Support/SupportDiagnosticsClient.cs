/*
 * Validates a support submission and posts it as multipart form data to the address returned by
 * settings.Validate(). The request carries fixed application headers, sanitized text fields, an
 * allow-listed part of the package metadata and the zip as the "files" part. Only HTTP 201 counts
 * as success; every other status becomes an InvalidOperationException with a Romanian message. The
 * reply must be a JSON object with a GUID "id". When a tracking record is passed it is updated in
 * place, and the caller gets "#number" or the GUID text. ReadAcknowledgementAsync is shared with
 * SupportTicketJournal.RefreshAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MinoVio.Support;

public sealed class SupportDiagnosticsClient
{
    private readonly HttpClient client;
    public SupportDiagnosticsClient(HttpClient client) => this.client = client;

    public async Task<string> SendAsync(EvnoNoSupportSettings settings, SupportLogPackage package, string description, string? contact, CancellationToken token, SupportTicketRecord? tracking = null, string? subject = null)
    {
        var uri = settings.Validate();
        // A null or empty package is rejected, and so is one above MaximumBytes; a package of
        // exactly MaximumBytes passes.
        if (package == null || package.Content.Length == 0 || package.Content.Length > SupportLogPackage.MaximumBytes)
            throw new InvalidDataException("Pachetul de suport este gol sau depășește limita de 20 MB.");
        // Lengths are checked before trimming. A null contact counts as length 0, so it passes the
        // 320-character limit.
        if (string.IsNullOrWhiteSpace(description) || description.Length > 4000 || (contact?.Length ?? 0) > 320)
            throw new InvalidDataException("Descrierea este obligatorie (maximum 4000 caractere); contactul poate avea maximum 320 caractere.");
        // An explicit subject wins over tracking.Title. When both are null, no Title field is
        // sent. Control characters, including CR and LF, make the subject invalid.
        string? cleanSubject = subject ?? tracking?.Title;
        if (cleanSubject != null && (string.IsNullOrWhiteSpace(cleanSubject) || cleanSubject.Length > 200 || cleanSubject.Any(char.IsControl)))
            throw new InvalidDataException("Subiectul este obligatoriu, pe o singură linie (maximum 200 caractere).");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Add("X-Crm-Application", "evnono");
        // The same key is passed as knownSecret to every SanitizeText call below, so it is
        // scrubbed from the text fields.
        request.Headers.Add("X-Crm-Diagnostics-Key", settings.ApiKey!);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("evnono"), "Application");
        if (cleanSubject != null) form.Add(new StringContent(SupportLogSanitizer.SanitizeText(cleanSubject.Trim(), settings.ApiKey)!), "Title");
        if (tracking != null)
        {
            // These fields send the locally generated id and token from the tracking record, which
            // SupportTicketJournal.RefreshAsync later reuses.
            form.Add(new StringContent(tracking.Id.ToString()), "ClientTicketId");
            form.Add(new StringContent(tracking.Token), "AccessToken");
        }
        form.Add(new StringContent(SupportLogSanitizer.SanitizeText(description.Trim(), settings.ApiKey)!), "Description");
        if (!string.IsNullOrWhiteSpace(contact)) form.Add(new StringContent(SupportLogSanitizer.SanitizeText(contact!.Trim(), settings.ApiKey)!), "Contact");
        // The comparison is ordinal and case-sensitive, so "version" would be dropped. ExportKind
        // is not in this set, so it reaches the server only inside context.json.
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "Version","ClientName","FiscalCode","DeviceId","DeviceModel","Serial","Platform","License","FromUtc","ToUtc"
        };
        // Values are not sanitized again here; SupportLogPackage already ran them through
        // SanitizeText.
        foreach (var item in package.Metadata.Where(pair => allowed.Contains(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value)))
            form.Add(new StringContent(item.Value), item.Key);
        var bytes = new ByteArrayContent(package.Content);
        bytes.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(bytes, "files", package.FileName);
        request.Content = form;
        // ResponseHeadersRead returns as soon as headers arrive, so the body is read later by the
        // size-limited ReadAcknowledgementAsync.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Created)
        {
            string message = (int)response.StatusCode switch
            {
                401 => "Cheia de suport a fost refuzată. Verificați EvnoNoSupportSettings și cheia configurată în WebCrmApi.",
                403 => "WebCrmApi nu permite trimiterea pentru aplicația EvnoNo.",
                413 => "Pachetul depășește limita acceptată de server.",
                400 => "Serverul a respins datele sesizării.",
                503 => "Stocarea logurilor nu este disponibilă pe server.",
                _ => "Trimiterea nu a fost confirmată de WebCrmApi (HTTP " + (int)response.StatusCode + ").",
            };
            throw new InvalidOperationException(message);
        }

        var acknowledgement = await ReadAcknowledgementAsync(response, token).ConfigureAwait(false);
        if (!Guid.TryParse((string?)acknowledgement.GetValue("id", StringComparison.OrdinalIgnoreCase), out Guid ticketId))
            throw new InvalidDataException("Serverul nu a returnat identificatorul sesizării. Verificați primirea în suport înainte de repetarea trimiterii.");
        if (tracking != null)
        {
            // Client access is granted only when the server echoes the tracking id and sends
            // clientAccess true. A missing or null flag gives false.
            tracking.ClientAccess = tracking.Id == ticketId && (bool?)acknowledgement["clientAccess"] == true;
            tracking.Confirmed = true;
            tracking.TicketNumber = (long?)acknowledgement["ticketNumber"];
            tracking.Status = "Nou";
        }
        long? number = (long?)acknowledgement["ticketNumber"];
        // For example, ticketNumber 1042 returns "#1042". Without a number, the GUID text is
        // returned.
        return number.HasValue ? "#" + number.Value : ticketId.ToString();
    }

    /// <summary>
    /// Reads the body in 1 KB chunks and throws as soon as the total would pass 65536 bytes, so a
    /// body of exactly 65536 bytes is accepted. The bytes are decoded as UTF-8, and JObject.Parse
    /// throws if the root is not an object.
    /// </summary>
    internal static async Task<JObject> ReadAcknowledgementAsync(HttpResponseMessage response, CancellationToken token)
    {
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var bytes = new byte[1024];
        int count;
        while ((count = await stream.ReadAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + count > 65536)
                throw new InvalidDataException("Răspunsul serverului de suport este prea mare.");
            buffer.Write(bytes, 0, count);
        }
        return JObject.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
    }
}
