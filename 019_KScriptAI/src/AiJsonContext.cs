using System.Text.Json;
using System.Text.Json.Serialization;

namespace KScript.AI;

/// <summary>AOT-safe JSON context for the scalar and collection types the provider serializes.</summary>
[JsonSerializable(typeof(Dictionary<string, object?>))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
[JsonSerializable(typeof(List<object?>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]
internal sealed partial class AiJsonContext : JsonSerializerContext
{
}
