using System.Text.Json.Serialization;

namespace MinoVio.Core {
    [JsonSerializable(typeof(ConnectSettings))]
    [JsonSerializable(typeof(Transaction))]
    [JsonSerializable(typeof(ApiReply))]
    [JsonSerializable(typeof(string[]))]
    [JsonSerializable(typeof(ReportReadSelection))]
    [JsonSerializable(typeof(AnafReadSelection))]
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    public partial class ConnectJson : JsonSerializerContext {
    }
}
