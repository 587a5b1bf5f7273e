/*
 * Keeps a local list of support tickets in a protected file through ProtectedSupportStore, and
 * polls the server for their status. Begin creates a record with a fresh GUID and a 64-character
 * hex token, saves it, and returns it so it can be passed to SendAsync as tracking. Save upserts
 * by Id and keeps the newest first. RefreshAsync only changes the record in memory, so the caller
 * must Save afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Support;

public sealed class SupportTicketJournal
{
    private const string FileName = "support-tickets.dat";
    private ProtectedSupportStore store;
    public SupportTicketJournal(ProtectedSupportStore store) => this.store = store;

    /// <summary>
    /// When ReadProtected returns null, an empty list is used.
    /// </summary>
    public List<SupportTicketRecord> Read() => store.ReadProtected<List<SupportTicketRecord>>(FileName) ?? new List<SupportTicketRecord>();

    public SupportTicketRecord Begin(EvnoNoSupportSettings settings, string title, string description)
    {
        using var random = RandomNumberGenerator.Create();
        // 32 random bytes become 64 uppercase hex characters once the hyphens are removed.
        byte[] secret = new byte[32]; random.GetBytes(secret);
        var created = new SupportTicketRecord
        {
            Id = Guid.NewGuid(),
            Token = BitConverter.ToString(secret).Replace("-", ""),
            ApiOrigin = settings.Validate().GetLeftPart(UriPartial.Authority),
            Title = title,
            Description = description,
            CreatedUtc = DateTime.UtcNow,
        };
        Save(created);
        return created;
    }

    public void Save(SupportTicketRecord ticket)
    {
        // Rewrites the whole file. Any earlier record with the same Id is replaced.
        var all = Read(); all.RemoveAll(x => x.Id == ticket.Id); all.Add(ticket);
        store.WriteProtected(FileName, all.OrderByDescending(x => x.CreatedUtc).ToList());
    }

    public static async Task RefreshAsync(HttpClient http, SupportTicketRecord ticket, CancellationToken token)
    {
        // Tickets without client access are skipped silently.
        if (!ticket.ClientAccess) return;
        // Only absolute https origins without user info are accepted.
        if (!Uri.TryCreate(ticket.ApiOrigin, UriKind.Absolute, out Uri? origin) || origin.Scheme != "https" || !string.IsNullOrEmpty(origin.UserInfo))
            throw new InvalidDataException("Adresa tichetului este invalidă.");
        var path = "/api/interactions/technical-tickets/" + ticket.Id;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, path));
        request.Headers.Add("X-Crm-Application", "evnono"); request.Headers.Add("X-Crm-Ticket-Token", ticket.Token);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // On 404, only an unconfirmed ticket gets a warning status; a confirmed ticket is left
        // unchanged.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            if (!ticket.Confirmed) ticket.Status = "Primirea nu este confirmată; verificați cu suportul înainte de retrimitere.";
            return;
        }
        // Any other non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        var value = await SupportDiagnosticsClient.ReadAcknowledgementAsync(response, token).ConfigureAwait(false);
        // The reply must echo this ticket's id. A missing status or reply falls back to a default.
        if (!Guid.TryParse((string?)value["id"], out Guid id) || id != ticket.Id) throw new InvalidDataException("Răspuns de suport invalid.");
        ticket.Confirmed = true;
        ticket.TicketNumber = (long?)value["ticketNumber"];
        ticket.Status = (string?)value["status"] ?? "În procesare";
        ticket.Reply = (string?)value["reply"] ?? "";
    }
}
