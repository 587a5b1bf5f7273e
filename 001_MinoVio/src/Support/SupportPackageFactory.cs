/*
 * Selects transactions from ConnectStore and packs them with app metadata through
 * SupportLogPackage.Create. Each transaction is serialized and sanitized with apiToken, then
 * sanitized again inside Create with supportKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MinoVio.Core;
using Newtonsoft.Json.Linq;

namespace MinoVio.Support;

public static class SupportPackageFactory
{
    public static SupportLogPackage Create(ConnectStore store, ConnectSettings settings, bool lastError, DateTime from, DateTime to, string? apiToken, string? supportKey, CancellationToken token)
    {
        // Only the dates are compared, so a one-day range is valid.
        if (from.Date > to.Date) throw new ArgumentException("Verifică intervalul de date.");
        // Last-error mode ignores the date range and takes rejected or
        // review-flagged transactions. Otherwise the filter uses local calendar dates, inclusive
        // at both ends.
        IEnumerable<Transaction> selected = store.ReadTransactions().Where(t => lastError ? t.Outcome is Outcome.Rejected || t.NeedsReview : t.Created.LocalDateTime.Date >= from.Date && t.Created.LocalDateTime.Date <= to.Date);
        // Keeps the first match in the order ReadTransactions returns.
        if (lastError) selected = selected.Take(1);
        // The sequence is lazy and is enumerated inside SupportLogPackage.Create.
        return SupportLogPackage.Create(selected.Select(t => (JObject)SupportLogSanitizer.Sanitize(JObject.FromObject(t), apiToken)), lastError, Metadata(settings), supportKey, token);
    }
    public static Dictionary<string, string> Metadata(ConnectSettings settings)
    {
        var result = new Dictionary<string, string>
        {
            ["Version"] = "0.1.4",
            ["Platform"] = "Windows " + Environment.OSVersion.Version,
            ["ClientName"] = "EvnoNo.Connect",
        };
        // DeviceId is added only when it is positive, formatted with the invariant culture.
        if (settings.DeviceId > 0) result["DeviceId"] = settings.DeviceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }
}
