/*
 * Calls a fiscal device server over HTTP: SendAsync posts command strings to the configured
 * receipt endpoint, while ReadReportAsync and DownloadAnafAsync call sibling routes that ApiRoute
 * derives from that same endpoint. With device id 0 the report and archive calls first list the
 * devices and pick the lowest positive DeviceId along with its serial. With an explicit id they
 * look up the serial only after success, within a 3-second limit. Expected server refusals come
 * back as failed ApiReply values with error codes, while malformed or self-contradictory responses
 * throw InvalidDataException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Core;

public sealed partial class FiscalApiClient : IFiscalAnafApiClient, IFiscalApiClient, IFiscalReportApiClient
{
    /// <summary>
    /// The single HttpClient supplied to the constructor is shared by every request this class
    /// sends.
    /// </summary>
    private readonly HttpClient client;

    public async Task<AnafArchiveReply> DownloadAnafAsync(Uri endpoint,
        AnafReadSelection selection, int deviceId, string token, CancellationToken cancellationToken,
        IProgress<AnafTransferProgress>? progress = null)
    {
        progress?.Report(new AnafTransferProgress(AnafTransferStage.Preparing, 0));
        // Captured before auto-selection overwrites deviceId. A device picked from the list
        // already has its serial, so only an explicit id needs the later lookup.
        bool explicitDevice = deviceId > 0;

        var serial = "";
        if (deviceId == 0) {
            using HttpRequestMessage devicesRequest = ReportRequest(HttpMethod.Get,
                ApiRoute(endpoint, "devices"), token);
            using HttpResponseMessage devicesResponse = await client.SendAsync(devicesRequest,
                cancellationToken);
            if (!devicesResponse.IsSuccessStatusCode) {
                return new AnafArchiveReply(new ApiReply(false, "",
                    "DEVICE_LIST_FAILED", "Lista echipamentelor nu poate fi citită.",
                    ""));
            }
            using JsonDocument devices = JsonDocument.Parse(
                await devicesResponse.Content.ReadAsStringAsync(cancellationToken));
            // For example, DeviceIds [5, 2, "x", 0] map to 5, 2, 0, 0. The zeros are dropped and 2
            // is chosen. An empty result yields 0, which the check below rejects.
            deviceId = devices.RootElement.EnumerateArray()
                .Select(d => Field(d, "DeviceId") is { ValueKind: JsonValueKind.Number } value &&
                             value.TryGetInt32(out int identifier) ? identifier : 0)
                .Where(id => id > 0).OrderBy(id => id).FirstOrDefault();
            // Takes the serial of the first entry with the chosen id. A missing or non-string
            // SerialNumber gives "".
            serial = devices.RootElement.EnumerateArray()
                .Where(d => Field(d, "DeviceId") is { ValueKind: JsonValueKind.Number } value &&
                    value.TryGetInt32(out int identifier) && identifier == deviceId)
                .Select(d => TextField(d, "SerialNumber")).FirstOrDefault() ?? "";
        }
        // Catches both an empty device list and a negative explicit id. A negative id reaches this
        // point without any request being sent.
        if (deviceId < 1)
        {
            return new AnafArchiveReply(new ApiReply(false, "",
                "DEVICE_NOT_FOUND", "Nu există un echipament fiscal configurat.", ""));
        }

        using HttpRequestMessage request = ReportRequest(HttpMethod.Post,
            ApiRoute(endpoint, "devices/" +
                deviceId.ToString(CultureInfo.InvariantCulture) + "/anaf"), token);
        request.Content = new StringContent(JsonSerializer.Serialize(selection,
                ConnectJson.Default.AnafReadSelection), Encoding.UTF8,
            "application/json");
        using HttpResponseMessage response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // These statuses are taken to mean the route itself is missing, so they return a reply
        // instead of parsing an error body.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
            or HttpStatusCode.NotImplemented)
        {
            return new AnafArchiveReply(new ApiReply(false, "", "ANAF_API_UNAVAILABLE",
                "Serverul EvnoNo trebuie actualizat pentru descărcarea locală a fișierelor ANAF.",
                ""));
        }
        // Any other failure is expected to carry a JSON error body. ErrorInfo is preferred and
        // Info is the fallback. A non-JSON body makes Parse throw JsonException.
        if (!response.IsSuccessStatusCode)
        {
            using JsonDocument error = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken));
            string failure = TextField(error.RootElement, "ErrorInfo");
            return new AnafArchiveReply(new ApiReply(false, "",
                TextField(error.RootElement, "ErrorCode"),
                string.IsNullOrEmpty(failure) ? TextField(error.RootElement, "Info") : failure,
                ""));
        }
        // Even a successful status is rejected unless the media type is application/zip.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType,
                "application/zip", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException(
                "Serverul nu a returnat arhiva ZIP ANAF.");
        }
        long? totalBytes = response.Content.Headers.ContentLength;
        // 64 MiB is 67,108,864 bytes. A missing Content-Length compares as false here, so that
        // case relies on the streaming check.
        const long maximum = 64L * 1024L * 1024L;
        if (totalBytes > maximum) {
            throw new InvalidDataException("Arhiva ANAF depășește 64 MB.");
        }

        progress?.Report(new AnafTransferProgress(AnafTransferStage.Downloading, 0, totalBytes));
        using Stream stream = await response.Content.ReadAsStreamAsync();
        byte[] outputBytes;
        using (var output = new MemoryStream()) {
            byte[] buffer = new byte[81_920];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length,
                       cancellationToken)) > 0) {
                // Checked before each write, so the limit holds even when Content-Length is
                // missing or understated. For example, 67,100,000 bytes plus a read of 81,920
                // gives 67,181,920, which throws.
                if (output.Length + read > maximum) {
                    throw new InvalidDataException("Arhiva ANAF depășește 64 MB.");
                }
                output.Write(buffer, 0, read);
                progress?.Report(new AnafTransferProgress(AnafTransferStage.Downloading,
                    output.Length, totalBytes));
            }
            // A body shorter or longer than the declared length is treated as incomplete.
            if (totalBytes is not null && output.Length != totalBytes) {
                throw new InvalidDataException("Arhiva ANAF este incompletă.");
            }
            outputBytes = output.ToArray();
        }

        // Runs only after the download succeeds. Lookup failures leave the serial empty instead of
        // failing the download.
        if (explicitDevice) serial = await ReadExportSerialAsync(endpoint, deviceId, token,
            cancellationToken);
        return new AnafArchiveReply(new ApiReply(true, "0", "", "",
            "Arhiva ANAF a fost descărcată."), outputBytes, serial, deviceId);
    }

    public FiscalApiClient(HttpClient http) => client = http;

    /// <summary>
    /// Posts the commands to the endpoint itself, not to an ApiRoute-derived path.
    /// </summary>
    public async Task<ApiReply> SendAsync(Uri endpoint, string[] commands, string token,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Content = new StringContent(JsonSerializer.Serialize(commands,
            ConnectJson.Default.StringArray), Encoding.UTF8, "application/json");
        if (!string.IsNullOrWhiteSpace(token)) {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            request.Headers.Add("X-EvnoNo-Token", token.Trim());
        }
        using HttpResponseMessage response =
            await client.SendAsync(request, cancellationToken);
        // 401 and 403 return AUTH_REQUIRED before the body is read.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new ApiReply(false, "", "AUTH_REQUIRED",
                "Acces refuzat. Verifică tokenul API configurat în EvnoNo.", "");
        }
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Whatever the status, the body must parse into an ApiReply. Otherwise the status code is
        // reported in the exception.
        if (!TryParse(body, out ApiReply reply))
        {
            throw new InvalidDataException(
                $"HTTP {(int)response.StatusCode}: răspuns EvnoNo invalid.");
        }
        // An HTTP error that claims a successful receipt throws. A success status with a failed
        // receipt is returned as it is.
        if (!response.IsSuccessStatusCode && reply.ReceiptStatus)
        {
            throw new InvalidDataException(
                "Codul HTTP și rezultatul fiscal sunt contradictorii.");
        }
        return reply with { RawResponse = body };
    }

    public async Task<ApiReply> ReadReportAsync(Uri endpoint, string kind,
        ReportReadSelection selection, int deviceId, string token, CancellationToken cancellationToken)
    {
        // Only "MF" or "JE" (case-sensitive), the action "ReadText" and a device id of 0 or more
        // are accepted. Anything else throws before any request is sent.
        if (kind is not ("MF" or "JE") || selection.Action != "ReadText" || deviceId < 0)
        {
            throw new ArgumentException("Cerere de citire raport invalidă.");
        }
        bool explicitDevice = deviceId > 0;
        string serial = "";
        if (deviceId == 0)
        {
            using HttpRequestMessage devicesRequest = ReportRequest(HttpMethod.Get,
                ApiRoute(endpoint, "devices"), token);
            using HttpResponseMessage devicesResponse = await client.SendAsync(devicesRequest,
                cancellationToken);
            // The device list goes through the same auth and unavailability mapping as the report
            // request.
            if (ReportApiError(devicesResponse.StatusCode) is { } endpointError)
            {
                return endpointError;
            }
            if (!devicesResponse.IsSuccessStatusCode)
            {
                return new ApiReply(false, "", "DEVICE_LIST_FAILED",
                    "Lista echipamentelor nu poate fi citită. HTTP " +
                    ((int)devicesResponse.StatusCode).ToString(), "");
            }
            using JsonDocument devices = JsonDocument.Parse(
                await devicesResponse.Content.ReadAsStringAsync(cancellationToken));
            // Unlike the archive download, a non-array device list is reported as invalid data
            // here.
            if (devices.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(
                    "Lista echipamentelor EvnoNo are un format invalid.");
            }
            deviceId = devices.RootElement.EnumerateArray()
                .Select(d => Field(d, "DeviceId") is { ValueKind: JsonValueKind.Number } v &&
                             v.TryGetInt32(out int id) ? id : 0)
                .Where(id => id > 0).OrderBy(id => id).FirstOrDefault();
            if (deviceId == 0)
            {
                return new ApiReply(false, "", "DEVICE_NOT_FOUND",
                    "Nu există un echipament fiscal configurat pe server.", "");
            }
            serial = devices.RootElement.EnumerateArray()
                .Where(d => Field(d, "DeviceId") is { ValueKind: JsonValueKind.Number } v &&
                    v.TryGetInt32(out int id) && id == deviceId)
                .Select(d => TextField(d, "SerialNumber")).FirstOrDefault() ?? "";
        }

        // For example, device 3 and kind "JE" give the route "devices/3/je".
        string route = "devices/" +
            deviceId.ToString(CultureInfo.InvariantCulture) + "/" +
            kind.ToLowerInvariant();
        using HttpRequestMessage request = ReportRequest(HttpMethod.Post,
            ApiRoute(endpoint, route), token);
        request.Content = new StringContent(JsonSerializer.Serialize(selection,
            ConnectJson.Default.ReportReadSelection), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        // Auth and unavailability statuses return early. Every other status, including errors,
        // continues on to body parsing.
        if (ReportApiError(response.StatusCode) is { } error) return error;
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        // The body must have a boolean "Succes" property, matched case-insensitively. Otherwise it
        // is invalid data.
        if (Field(root, "Succes") is not { ValueKind: JsonValueKind.True
                or JsonValueKind.False } success)
            throw new InvalidDataException(
                "Răspuns invalid la citirea raportului EvnoNo.");
        bool accepted = success.GetBoolean();
        if (accepted && !response.IsSuccessStatusCode)
        {
            throw new InvalidDataException(
                "Codul HTTP și rezultatul raportului sunt contradictorii.");
        }
        string info = TextField(root, "Info");
        string errorInfo = TextField(root, "ErrorInfo");
        // An auto-selected device already has its serial, and a rejected read needs no export
        // name, so the lookup runs only for accepted reads on an explicit device.
        if (accepted && explicitDevice) serial = await ReadExportSerialAsync(endpoint, deviceId,
            token, cancellationToken);

        // Accepted replies carry Info and a .txt export file name. Rejected replies carry
        // ErrorInfo, or Info when ErrorInfo is blank, and no export name. The raw body is kept in
        // both cases.
        return new ApiReply(accepted, "0", TextField(root, "ErrorCode"),
            accepted ? "" : (string.IsNullOrWhiteSpace(errorInfo) ? info : errorInfo),
            accepted ? info : "", body, null,
            ExportFileName: accepted ? ReportExportName.Read(kind,
                selection, serial, deviceId, ".txt") : null);
    }

    /// <summary>
    /// Best-effort serial lookup. A non-success status, a network or JSON error, or cancellation
    /// (from the caller or the 3-second limit) all yield "".
    /// </summary>
    private async Task<string> ReadExportSerialAsync(Uri endpoint, int id,
        string token, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try {
            using HttpRequestMessage request = ReportRequest(HttpMethod.Get,
                ApiRoute(endpoint, "devices/" +
                    id.ToString(CultureInfo.InvariantCulture)), token);
            using HttpResponseMessage response = await client.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode) return "";
            using JsonDocument document =
                JsonDocument.Parse(await response.Content.ReadAsStringAsync(
                    timeout.Token));
            return TextField(document.RootElement, "SerialNumber");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or JsonException or InvalidDataException) {
            return "";
        }
    }

    /// <summary>
    /// Replaces the last path segment of the receipt endpoint and drops any query and fragment. For
    /// example, "/api/v1/receipt/?x=1" is trimmed to "/api/v1/receipt", giving the prefix
    /// "/api/v1/" and the route "/api/v1/devices".
    /// </summary>
    private static Uri ApiRoute(Uri receiptEndpoint, string route)
    {
        string value = receiptEndpoint.AbsolutePath.TrimEnd('/');
        string prefix = value[..(value.LastIndexOf('/') + 1)];
        return new UriBuilder(receiptEndpoint)
        {
            Path = prefix + route,
            Query = "",
            Fragment = ""
        }.Uri;
    }

    /// <summary>
    /// A blank token sends no auth headers. Otherwise the trimmed token goes in both the Bearer
    /// header and X-EvnoNo-Token.
    /// </summary>
    private static HttpRequestMessage ReportRequest(HttpMethod method, Uri endpoint, string token)
    {
        var request = new HttpRequestMessage(method, endpoint);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            request.Headers.Add("X-EvnoNo-Token", token.Trim());
        }
        return request;
    }

    /// <summary>
    /// Returns null for every status not listed here, which tells callers to carry on and inspect
    /// the response themselves.
    /// </summary>
    private static ApiReply? ReportApiError(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new ApiReply(false,
            "", "AUTH_REQUIRED",
            "Acces refuzat. Verifică tokenul API configurat în EvnoNo.", ""),
        HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
            or HttpStatusCode.NotImplemented => new ApiReply(false, "",
            "REPORT_API_UNAVAILABLE",
            "Citirea directă a raportului nu este disponibilă la această adresă sau pentru acest ID. Verifică serverul EvnoNo v4. Niciun export în fișier nu a fost cerut.", ""),
        _ => null
    };

    /// <summary>
    /// Matches property names case-insensitively and returns the first match. A non-object element
    /// gives null, not an exception.
    /// </summary>
    private static JsonElement? Field(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        foreach (JsonProperty property in root.EnumerateObject()) {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                return property.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON string values count. A number, null or missing property all give "".
    /// </summary>
    private static string TextField(JsonElement root, string name) =>
        Field(root, name) is { ValueKind: JsonValueKind.String } value
            ? value.GetString() ?? "" : "";
}
