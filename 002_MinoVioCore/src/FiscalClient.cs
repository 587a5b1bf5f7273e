/*
 * Turns report choices into the caret-separated command strings or JSON read selections sent to a
 * fiscal device service, derives export file names from those selections, formats report results
 * as text, and adds small path, file and cancellation helpers. ReportOptions is validated along
 * one of two paths: Build for the text command, or ReadSelection for the JSON read.
 * ReportExportName parses back the "yyyy-MM-ddTHH:mm:ss" dates that ReadSelection and
 * AnafDownload.Selection produce, so those formats must stay in step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Core
{
    /// <summary>
    /// Kind must be MF, JE or RF. First and Last count only in Z or receipt selection, and From and
    /// To only in date selection.
    /// </summary>
    public sealed record ReportOptions(string Kind, bool ByZ, DateTime From, DateTime To, int First = 1, int Last = 1, bool Print = false, bool Detailed = false, string OutputPath = "", string SelectionMode = null, bool UseTime = false, int DocumentType = 0)
    {
        /// <summary>
        /// Checks the kind and range and returns both ends as text. Z numbers are plain invariant
        /// integers, and dates keep their time, so 5 March 2024 at midnight gives "05/03/2024
        /// 00:00:00". Dates are compared with their full times here.
        /// </summary>
        private (string, string) Interval()
        {
            string a; string b;
            if (Kind != "MF" && Kind != "JE" && Kind != "RF") throw new ArgumentException("Tip de raport invalid.");
            if (ByZ)
            {
                if (First < 1 || Last < First) throw new ArgumentException("Intervalul de numere Z trebuie să fie pozitiv și crescător.");
                a = First.ToString(CultureInfo.InvariantCulture);
                b = Last.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                if (From.Year < 2000 || From.Year > 2099 || To.Year < 2000 || To.Year > 2099 || To < From) throw new ArgumentException("Selectează un interval de date valid, între anii 2000 și 2099.");
                a = From.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                b = To.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return (a, b);
        }

        /// <summary>
        /// Selection for the JSON read, only for MF or JE without printing. With SelectionMode
        /// null, the mode follows ByZ. Receipt mode is JE only, UseTime is JE by date only, and
        /// DocumentType must lie in 0..4, with MF only allowing 0.
        /// </summary>
        public ReportReadSelection ReadSelection()
        {
            if (Kind != "MF" && Kind != "JE" || Print) throw new ArgumentException("Citirea directă este disponibilă pentru MF și JE, fără tipărire.");
            var mode = SelectionMode ?? (ByZ ? "Z" : "Date");
            // && binds tighter than ||, so this rejects any unknown mode, and also Receipt for a
            // kind other than JE.
            if (mode != "Date" && mode != "Z" && mode != "Receipt" || mode == "Receipt" && Kind != "JE") throw new ArgumentException("Selecție de raport indisponibilă prin API.");
            if (UseTime && (Kind != "JE" || mode != "Date") || DocumentType < 0 || DocumentType > 4 || (Kind == "MF" && DocumentType != 0)) throw new ArgumentException("Opțiuni de jurnal electronic invalide.");
            // Without UseTime only the days are compared and both ends are sent as midnight: From
            // 10:00 and To 09:00 on the same day passes.
            if (mode == "Date" && (From.Year < 2000 || From.Year > 2099 || To.Year < 2000 || To.Year > 2099 || (UseTime ? To < From : To.Date < From.Date))) throw new ArgumentException("Selectează un interval de date valid, între anii 2000 și 2099.");
            if (mode != "Date" && (First < 1 || Last < First)) throw new ArgumentException("Intervalul numeric trebuie să fie pozitiv și crescător.");
            // In date mode First and Last are sent as 1. Detailed survives only for MF.
            return new ReportReadSelection("ReadText", mode, mode == "Date" ? (UseTime ? From : From.Date).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) : null, mode == "Date" ? (UseTime ? To : To.Date).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) : null, mode == "Date" ? 1 : First, mode == "Date" ? 1 : Last, Kind == "MF" && Detailed, UseTime, DocumentType);
        }

        /// <summary>
        /// Interval runs first and rejects bad kinds or ranges. After it, any options that only the
        /// JSON read supports are refused.
        /// </summary>
        public string Build()
        {
            var (a, b) = Interval();
            if (SelectionMode == "Receipt" || UseTime || DocumentType != 0) throw new ArgumentException("Selecția după bon, orele și tipul de document sunt disponibile pentru citirea JE prin API JSON. Alege Citire.");
            if (Kind == "RF" && Print) throw new ArgumentException("Exportul ANAF se salvează în fișiere.");
            var path = OutputPath.Trim();
            // Caret separates the fields, and a line break or NUL would corrupt the command. A
            // printed report needs no path.
            if (!Print && (path.Length == 0 || path.IndexOfAny(new[] { '^', '\r', '\n', '\0' }) >= 0)) throw new ArgumentException("Completează o cale de salvare validă pe serverul EvnoNo, fără ^ sau linii noi.");
            // By Z 3..7, MF detailed to a file with path P gives "MF^3^7^fisier^detaliat^P". JE
            // printed gives "JE^a^b^imprimat". RF has no destination word.
            if (Kind == "RF") return "RF^" + a + "^" + b + "^" + path;
            var where = Print ? "imprimat" : "fisier";
            var kind = Kind == "MF" ? "^" + (Detailed ? "detaliat" : "sumar") : "";
            return Kind + "^" + a + "^" + b + "^" + where + kind + (Print ? "" : "^" + path);
        }

        /// <summary>
        /// Single command for one receipt in a given Z, for example "BONINFO^12^4". Both numbers
        /// must be at least 1.
        /// </summary>
        public static string Receipt(int z, int receipt)
        {
            if (z < 1 || receipt < 1) throw new ArgumentException("Numerele Z și bon trebuie să fie pozitive.");
            return FormattableString.Invariant($"BONINFO^{z}^{receipt}");
        }

        /// <summary>
        /// Command for Z reports from..to, for example "RAPZINFO^3^7".
        /// </summary>
        public static string ZRange(int from, int to)
        {
            if (from < 1 || to < from) throw new ArgumentException("Intervalul Z trebuie să fie pozitiv și crescător.");
            return FormattableString.Invariant($"RAPZINFO^{from}^{to}");
        }
    }

    /// <summary>
    /// From and To are null outside date mode.
    /// </summary>
    public sealed record ReportReadSelection(string Action, string Mode, string From, string To, int First, int Last, bool Detailed, bool UseTime = false, int DocumentType = 0);

    public static class ReportExportName
    {
        public static string Anaf(ReportOptions options, string serial, int deviceId)
        {
            var s = AnafDownload.Selection(options);
            return Build("ANAF", serial, deviceId, s.Mode, s.From, s.To, s.First, s.Last, false, ".zip");
        }

        public static string Read(string kind, ReportReadSelection selection, string serial, int deviceId, string extension = ".txt")
            => Build(kind, serial, deviceId, selection.Mode, selection.From, selection.To, selection.First, selection.Last, selection.UseTime, extension);

        /// <summary>
        /// The serial loses each run of other characters to "-", then is trimmed of dots, dashes
        /// and underscores. If empty it falls back to an id-based or fixed name, and it is capped
        /// at 80 characters. For example, serial "AB 12/x" with JE Z 3..7 gives
        /// "JE_AB-12-x_Z3-Z7.txt".
        /// </summary>
        private static string Build(string kind, string serial, int id, string mode, string from, string to, int first, int last, bool useTime, string extension)
        {
            if ((kind != "ANAF" && kind != "MF" && kind != "JE") || !Regex.IsMatch(extension, "^\\.[A-Za-z0-9]{1,10}$")) throw new ArgumentException("Denumire de export invalidă.");
            var safe = Regex.Replace(serial ?? "", "[^A-Za-z0-9._-]+", "-").Trim('.', '-', '_');
            if (safe.Length == 0) safe = id > 0 ? "ID-" + id.ToString(CultureInfo.InvariantCulture) : "EvnoNo";
            if (safe.Length > 80) safe = safe.Substring(0, 80);
            static string Day(string raw, bool t)
            {
                // ParseExact accepts only the exact selection format. Any other text throws
                // FormatException.
                var x = DateTime.ParseExact(raw, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                return x.ToString(t ? "yyyy-MM-dd_HHmmss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            var interval = mode switch
            {
                "Date" => Day(from, useTime) + "_" + Day(to, useTime),
                "Z" => $"Z{first}-Z{last}",
                "Receipt" => $"Bon{first}-Bon{last}",
                _ => throw new ArgumentException("Interval de export invalid.")
            };
            return kind + "_" + safe + "_" + interval + extension.ToLowerInvariant();
        }
    }

    public static class ReportResultText
    {
        /// <summary>
        /// When accepted, shows ReceiptInfo, else the raw response, else a fixed message. Otherwise
        /// shows the error text with its code. For 101004 on a command starting with MF, it adds a
        /// hint about the range.
        /// </summary>
        public static string Display(Transaction result)
        {
            if (result.Outcome == Outcome.Accepted) return !string.IsNullOrWhiteSpace(result.Reply?.ReceiptInfo) ? result.Reply.ReceiptInfo : result.Reply?.RawResponse ?? "Citire finalizată.";
            var raw = result.Reply?.ErrorInfo;
            if (string.IsNullOrWhiteSpace(raw)) raw = "Raportul nu a putut fi citit.";
            var message = string.IsNullOrWhiteSpace(result.Reply?.ErrorCode) ? raw : raw + "\r\nCod: " + result.Reply.ErrorCode;
            if (raw.IndexOf("101004", StringComparison.Ordinal) >= 0 && Array.Exists(result.Commands, c => c.StartsWith("MF", StringComparison.Ordinal)))
                message += "\r\n\r\nEchipamentul a respins parametrii raportului MF. Verifică intervalul și rapoartele Z disponibile. Poți selecta După Z sau un interval care include zile cu rapoarte Z închise.";
            return message;
        }
    }

    internal static class RuntimeCompatibility
    {
        /// <summary>
        /// Constant here, so callers always take the Windows branch.
        /// </summary>
        public static bool IsWindows => true;

        /// <summary>
        /// Strips trailing slashes but never into the root: "C:\data\" becomes "C:\data", while
        /// "C:\" stays as it is.
        /// </summary>
        public static string TrimDirectorySeparator(string path)
        {
            var root = Path.GetPathRoot(path)?.Length ?? 0;
            while (path.Length > root && (path.EndsWith(@"\", StringComparison.Ordinal) || path.EndsWith("/", StringComparison.Ordinal))) path = path.Substring(0, path.Length - 1);
            return path;
        }

        /// <summary>
        /// Overwrites through File.Replace with no backup file when the destination exists;
        /// otherwise the file is moved.
        /// </summary>
        public static void ReplaceFile(string source, string destination)
        {
            if (File.Exists(destination)) File.Replace(source, destination, null);
            else File.Move(source, destination);
        }
    }

    internal static class FrameworkExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
        public static bool Contains(this string text, char value) => text.IndexOf(value) >= 0;
        public static bool StartsWith(this string text, char value) => text.Length > 0 && text[0] == value;
        /// <summary>
        /// The token is checked only before and after; the read itself is not interrupted.
        /// </summary>
        public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var text = await content.ReadAsStringAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return text;
        }
        public static async Task<string> ReadToEndAsync(this StreamReader reader, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var text = await reader.ReadToEndAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return text;
        }
        /// <summary>
        /// A cancellation closes the client to abort the pending connect. The resulting exception
        /// is rethrown as OperationCanceledException, and the closed client cannot be reused.
        /// </summary>
        public static async Task ConnectAsync(this TcpClient tcp, string host, int port, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (token.Register(() => tcp.Close()))
            {
                try { await tcp.ConnectAsync(host, port).ConfigureAwait(false); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                token.ThrowIfCancellationRequested();
            }
        }
    }

    public interface IFiscalApiClient
    {
        /// <summary>
        /// Sends a batch of command strings, such as those from Build, Receipt or ZRange, to the
        /// endpoint.
        /// </summary>
        Task<ApiReply> SendAsync(Uri endpoint, string[] commands, string token, CancellationToken cancellationToken);
    }

    public interface IFiscalReportApiClient
    {
        /// <summary>
        /// Reads an MF or JE report through the JSON path, using a selection from ReadSelection.
        /// </summary>
        Task<ApiReply> ReadReportAsync(Uri endpoint, string kind, ReportReadSelection selection, int deviceId, string token, CancellationToken cancellationToken);
    }

    public enum Outcome { Sending, Accepted, Rejected, Unknown, Reconciled }
}
