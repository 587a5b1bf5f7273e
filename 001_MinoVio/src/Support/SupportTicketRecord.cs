using System;

namespace MinoVio.Support;

/// <summary>
/// A ticket sent from this installation, kept in the support journal.
/// </summary>
public sealed class SupportTicketRecord
{
    public Guid Id { get; set; }
    public string Token { get; set; } = "";
    public string ApiOrigin { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public long? TicketNumber { get; set; }
    public string Status { get; set; } = "Neconfirmat";
    public string Reply { get; set; } = "";
    public bool ClientAccess { get; set; }
    public bool Confirmed { get; set; }
}
