#nullable disable

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Miroro.Shared
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
    [JsonSerializable(typeof(global::Miroro.Shared.MiroroConfig))]
    public partial class MiroroConfigJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
