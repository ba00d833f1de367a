using System.Text.Json;
using System.Text.Json.Serialization;

namespace Headend.Data.Api;

// Shared JSON options between client and server.
public static class ApiJson
{
    /// <summary>
    /// Single cached instance so both sides reuse one options object; System.Text.Json caches type
    /// metadata per options instance.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads.
    /// </summary>
    public static JsonSerializerOptions Create()
        => new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

    // Mutates the options handed in by the host instead of replacing them,
    // so camelCase, string enums and null-omission are applied on top.
    public static void Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        o.PropertyNameCaseInsensitive = true;
        o.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        // Adds another converter on every call, so configure each options object once.
        o.Converters.Add(new JsonStringEnumConverter());
    }
}
