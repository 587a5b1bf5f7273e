/*
 * Builds support packages as in-memory zip archives. CreateRequest stores only context.json with
 * the sanitized metadata. Create also writes every event as one sanitized JSON line and builds a
 * text preview capped at 65536 characters. Both set ExportKind and enforce MaximumBytes, and they
 * expose the text-sanitized metadata for the form fields that SupportDiagnosticsClient sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using MinoVio.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVio.Support;

public sealed class SupportLogPackage
{
    /// <summary>
    /// 20 × 1024 × 1024 bytes.
    /// </summary>
    public const int MaximumBytes = 20971520;
    public string FileName { get; }
    public byte[] Content { get; }
    public string Preview { get; }
    /// <summary>
    /// Always zero for request packages.
    /// </summary>
    public int EventCount { get; }
    public IReadOnlyDictionary<string, string> Metadata { get; }
    private SupportLogPackage(string fileName, byte[] content, string preview, int count, Dictionary<string, string> metadata)
    { FileName = fileName; Content = content; Preview = preview; EventCount = count; Metadata = metadata; }

    public static SupportLogPackage CreateRequest(IDictionary<string, string> metadata, string? knownSecret, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Null values are dropped, and every remaining value goes through SanitizeText with
        // knownSecret.
        var safe = metadata.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => SupportLogSanitizer.SanitizeText(pair.Value, knownSecret)!);
        // Overwrites any ExportKind the caller supplied.
        safe["ExportKind"] = "SupportTicket";
        // Sanitize also redacts whole values under secret-looking keys such as "ApiToken" in
        // context.json. The safe dictionary returned as Metadata keeps only the text-level
        // redaction.
        var envelope = SupportLogSanitizer.Sanitize(JObject.FromObject(safe), knownSecret).ToString(Formatting.Indented);
        var bytes = Encoding.UTF8.GetBytes(envelope);
        // Checks the uncompressed JSON size before zipping.
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Datele tichetului depășesc limita acceptată.");
        using var output = new MemoryStream();
        // leaveOpen is true, so output can still be read after the archive is disposed, which
        // writes the zip directory.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            using (var stream = archive.CreateEntry("context.json").Open()) stream.Write(bytes, 0, bytes.Length);
        return new SupportLogPackage("EvnoNo-support-request.zip", output.ToArray(), envelope, 0, safe);
    }

    public static SupportLogPackage Create(IEnumerable<JObject> events, bool lastError, IDictionary<string, string> metadata, string? knownSecret, CancellationToken token)
    {
        var safe = metadata.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => SupportLogSanitizer.SanitizeText(pair.Value, knownSecret)!);
        safe["ExportKind"] = lastError ? "LastError" : "Log";
        var preview = new StringBuilder();
        int count = 0;
        long capturedBytes = 0;
        bool partialPreview = false;
        // The context is built once, and its size counts toward the limit alongside the events.
        var contextBytes = Encoding.UTF8.GetBytes(SupportLogSanitizer.Sanitize(JObject.FromObject(safe), knownSecret).ToString(Formatting.Indented));
        preview.AppendLine(Encoding.UTF8.GetString(contextBytes));
        using var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        {
            using (var entry = zip.CreateEntry("context.json").Open()) entry.Write(contextBytes, 0, contextBytes.Length);
            using var stream = zip.CreateEntry(lastError ? "last-error.jsonl" : "journal.jsonl").Open();
            // Events may be enumerated lazily, so cancellation is checked before each one.
            foreach (var item in events)
            {
                token.ThrowIfCancellationRequested();
                var line = SupportLogSanitizer.Sanitize(item, knownSecret).ToString(Formatting.None) + "\n";
                var bytes = Encoding.UTF8.GetBytes(line);
                capturedBytes += bytes.Length;
                // The check uses uncompressed sizes and can fire before the zip itself reaches 20
                // MB. For example, 20,000,000 bytes of lines plus 1,000,000 bytes of context
                // exceeds 20,971,520 and throws.
                if (capturedBytes + contextBytes.Length > MaximumBytes)
                    throw new InvalidDataException("Jurnalul depășește 20 MB. Restrângeți intervalul sau filtrele și reîncercați.");
                stream.Write(bytes, 0, bytes.Length);
                // Preview is capped at 65536 characters, so the line that crosses the cap is cut
                // short, and any cut or skipped line makes the preview partial.
                partialPreview |= preview.Length + line.Length > 65536;
                if (preview.Length < 65536)
                    preview.Append(line.Substring(0, Math.Min(line.Length, 65536 - preview.Length)));
                count++;
            }
        }
        token.ThrowIfCancellationRequested();
        // An empty selection is rejected only after the archive is closed.
        if (count == 0) throw new InvalidDataException(lastError ? "Nu există erori în selecția curentă." : "Nu există evenimente în selecția curentă.");
        // Checks the finished compressed size a second time.
        if (package.Length > MaximumBytes) throw new InvalidDataException("Pachetul depășește limita de 20 MB.");
        if (partialPreview) preview.AppendLine("\n[Previzualizare parțială. Pachetul conține toate evenimentele selectate.]");
        return new SupportLogPackage(lastError ? "EvnoNo-last-error.zip" : "EvnoNo-journal.zip", package.ToArray(), preview.ToString(), count, safe);
    }
}
