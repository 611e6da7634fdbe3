using System.Text.Json.Serialization;

namespace Miroro.Shared
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
    [JsonSerializable(typeof(MiroroConfig))]
    public partial class MiroroConfigJsonContext : JsonSerializerContext
    {
    }
}
