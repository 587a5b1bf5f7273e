/*
 * Defines the connection settings, replies and transaction records of a receipt-device bridge,
 * plus helpers that build the device's command strings. ConnectSettings works out the receipt,
 * response and data folders, and turns a typed address into an HTTP endpoint. FiscalCommands adds
 * a device ID line to a batch, decides whether a batch is read-only, formats cash moves and
 * renders a reply as key=value text. Transaction uses the read-only check to decide whether an
 * unfinished send needs review.
 */
using System;
using System.IO;
using System.Linq;

namespace MinoVio.Core;

public sealed record ConnectSettings(string Address = "", string BridgeFolder = "", int DeviceId = 0,
string ReceiptFolder = "", string ResponseFolder = "", bool StartWithWindows = false,
string AnafLocalFolder = "")
{
    public const string DefaultWindowsRoot = @"C:\EvnoNo";
    public const string DefaultReceiptFolder = @"C:\EvnoNo\Bonuri";
    public const string DefaultResponseFolder = @"C:\EvnoNo\Raspuns";

    /// <summary>
    /// Fills only blank receipt and response folders, as Bonuri and Raspuns under the trimmed
    /// BridgeFolder or C:\EvnoNo; folders already set are kept as given.
    /// </summary>
    public ConnectSettings WithWindowsFolderDefaults()
    {
        var root = string.IsNullOrWhiteSpace(BridgeFolder) ? DefaultWindowsRoot : BridgeFolder.Trim();
        return this with
        {
            ReceiptFolder = string.IsNullOrWhiteSpace(ReceiptFolder) ? Path.Combine(root, "Bonuri") : ReceiptFolder,
            ResponseFolder = string.IsNullOrWhiteSpace(ResponseFolder) ? Path.Combine(root, "Raspuns") : ResponseFolder
        };
    }

    public BridgeFolders GetBridgeFolders()
    {
        var effective = WithWindowsFolderDefaults();
        // The receipt path is made absolute and loses any trailing separator so that its parent
        // directory can be taken below.
        var receipt = RuntimeCompatibility.TrimDirectorySeparator(Path.GetFullPath(effective.ReceiptFolder));
        // Without BridgeFolder, data sits beside the receipt folder: C:\EvnoNo\Bonuri gives
        // C:\EvnoNo\EvnoNo.ConnectData.
        var root = string.IsNullOrWhiteSpace(BridgeFolder)
            ? Path.Combine(Path.GetDirectoryName(receipt)!, "EvnoNo.ConnectData")
            : BridgeFolder.Trim();
        return new BridgeFolders(receipt, effective.ResponseFolder, root).Normalize();
    }

    public static Uri Endpoint(string address)
    {
        var value = address.Trim();
        if (value.Length == 0) throw new ArgumentException("Completează adresa echipamentului.");
        if (!value.Contains("://")) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host) ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("Introdu un IP, un nume de gazdă sau un URL HTTP/HTTPS fără parolă sau parametri.");

        var builder = new UriBuilder(uri);
        var authority = value.Substring(value.IndexOf("://", StringComparison.Ordinal) + 3).Split('/')[0];
        var explicitForIPv6 = authority.StartsWith('[') ? authority.Contains("]:", StringComparison.Ordinal) : authority.Contains(':');
        if (uri.IsDefaultPort && !explicitForIPv6) builder.Port = uri.Scheme == "https" ? 65401 : 65400;
        if (uri.AbsolutePath == "/") builder.Path = "/api/Receipt";
        return builder.Uri;
    }

    /// <summary>
    /// Blank gives an empty string; an invalid address throws.
    /// </summary>
    public static string DisplayHost(string address) => string.IsNullOrWhiteSpace(address) ? "" : EndpointForInput(address).DnsSafeHost;
    public static Uri EndpointForInput(string input, string? templateAddress = null)
    {
        var value = input.Trim();
        if (value.Length == 0) throw new ArgumentException("Completează IP-ul echipamentului.");
        // Input with a scheme, a path, or a colon that is not part of an IP address (such as
        // host:8080) is parsed as a full address instead.
        if (value.Contains("://") || value.Contains('/') ||
            (value.Contains(':') && !System.Net.IPAddress.TryParse(value, out _)))
            return Endpoint(value);

        if (Uri.CheckHostName(value.Trim('[', ']')) == UriHostNameType.Unknown)
            throw new ArgumentException("Introdu un IP sau un nume de echipament valid.");
        var builder = new UriBuilder(Endpoint(string.IsNullOrWhiteSpace(templateAddress) ? "127.0.0.1" : templateAddress));
        builder.Host = value.Trim('[', ']');
        return builder.Uri;
    }
}

/// <summary>
/// ExportFolder and ExportFileName are left out of JSON when null.
/// </summary>
public sealed record ApiReply(bool ReceiptStatus, string ReceiptNumber = "", string ErrorCode = "",
string ErrorInfo = "", string ReceiptInfo = "", string? RawResponse = null,
[property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ExportFolder = null,
[property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ExportFileName = null);

public sealed record Transaction(string Id, DateTimeOffset Created, string Source, string Endpoint,
string[] Commands, Outcome Outcome, ApiReply? Reply = null, bool ReadOnly = false)
{
    /// <summary>
    /// Not serialized; true for a Sending or Unknown outcome unless the record or its command batch
    /// is read-only.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsReview => Outcome is Outcome.Sending or Outcome.Unknown && !ReadOnly && !FiscalCommands.IsReadOnly(Commands);
    [System.Text.Json.Serialization.JsonIgnore]
    public string Description => $"{Created.ToLocalTime():dd.MM HH:mm:ss} · {Source} · {Outcome}";
}

public static class FiscalCommands
{
    public static bool IsReadOnly(string[] commands)
    {
        var work = commands;
        // A leading ID^ line, as added by Target, is skipped first. The batch is read-only only if
        // exactly one command remains and it is a status or info query, or MF/JE with fisier as
        // its fourth field. An empty batch, or ID^ on its own, gives false.
        if (work.Length > 1 && work[0].StartsWith("ID^", StringComparison.OrdinalIgnoreCase)) work = work.Skip(1).ToArray();
        if (work.Length != 1) return false;
        var fields = work[0].Split('^');
        return fields[0] is "STATUS" or "BONINFO" or "RAPZINFO" or "ZREP" ||
               ((fields[0] is "MF" or "JE") && fields.Length > 3 && fields[3] == "fisier");
    }

    public static string[] Target(string[] commands, int deviceId)
    {
        if (deviceId < 0) throw new ArgumentException("ID-ul echipamentului trebuie să fie pozitiv sau 0 pentru selecția implicită.");
        // Zero returns the same array; otherwise an ID^n line, written in invariant culture, goes
        // first.
        return deviceId == 0 ? commands : new[] { "ID^" + deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture) }.Concat(commands).ToArray();
    }

    public static string Cash(bool incoming, decimal amount)
    {
        // The cap is the largest amount whose cent count fits in a 32-bit int (2,147,483,647).
        // Example: 12.5 incoming gives I^1250, while 12.345 throws.
        if (amount <= 0 || decimal.Round(amount, 2) != amount || amount > 21_474_836.47M)
            throw new ArgumentException("Introdu o sumă pozitivă, cu maximum două zecimale.");
        return (incoming ? "I^" : "O^") + (amount * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string ResponseText(ApiReply reply) => reply.ReceiptStatus
        ? "BONOK=1\r\nNRBON=" + S(reply.ReceiptNumber)
        : "BONOK=0\r\nERRCODE=" + S(reply.ErrorCode) + "\r\nERRINFO=" + S(reply.ErrorInfo);
    /// <summary>
    /// Line breaks in values become spaces so that a field cannot add lines to the CRLF response;
    /// null gives an empty value.
    /// </summary>
    internal static string S(string? s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
}
