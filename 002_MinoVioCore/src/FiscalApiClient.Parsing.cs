using System.Text.Json;

namespace MinoVio.Core;

public sealed partial class FiscalApiClient
{
    /// <summary>
    /// True when the body is a JSON object that reads as an ApiReply.
    /// </summary>
    public static bool TryParse(string body, out ApiReply reply)
    {
        try
        {
            reply = JsonSerializer.Deserialize(body, ConnectJson.Default.ApiReply)!;
            return reply is not null;
        }
        catch (JsonException)
        {
            reply = null!;
            return false;
        }
    }
}
