using System.Text.Json.Serialization;

namespace KScript.Http;

/// <summary>The types an OpenAPI document is built of, for the source-generated JSON writer OpenApi serialises with.</summary>
[JsonSerializable(typeof(Dictionary<string, object?>))]
[JsonSerializable(typeof(List<object?>))]
[JsonSerializable(typeof(object[]))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(long))]
internal sealed partial class OpenApiJsonContext : JsonSerializerContext
{
}
