using System.Text.Json;
using System.Text.Json.Serialization;

namespace EasyDB.Core.Model;

/// <summary>
/// The shared JSON settings. Enums are written as camelCase strings (robust to reordering the
/// enum) and null properties are left out.
/// </summary>
public static class Json
{
    /// <summary>
    /// One shared instance; every Serialize and Deserialize uses these same settings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new TabKindConverter(),
        },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Deserializes a JSON document, throwing <see cref="JsonException"/> on null or
    /// malformed input.</summary>
    public static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("null document");
}
