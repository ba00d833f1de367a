using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Headend.Data;

/// <summary>
/// One place that serializes the Core design records into a text column. The equality comparer
/// is what tells EF a field changed, because a JSON column has no row of its own to dirty.
/// </summary>
public static class JsonColumn
{
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// An empty or whitespace column, or JSON null, reads as a new T, so a non-null property never
    /// loads as null.
    /// </summary>
    public static ValueConverter<T, string> Converter<T>() where T : new() => new(
        v => JsonSerializer.Serialize(v, Options),
        s => string.IsNullOrWhiteSpace(s) ? new T() : JsonSerializer.Deserialize<T>(s, Options) ?? new T());

    /// <summary>
    /// A null value is stored as a null column, and an empty column reads back as null.
    /// </summary>
    public static ValueConverter<T, string> NullableConverter<T>() where T : class => new(
        v => v == null ? null! : JsonSerializer.Serialize(v, Options),
        s => string.IsNullOrWhiteSpace(s) ? null! : JsonSerializer.Deserialize<T>(s, Options)!);

    /// <summary>
    /// Values are compared by their JSON text, so two separate instances with the same fields count
    /// as unchanged. The snapshot is a JSON round trip, so later changes to the live object still
    /// show up.
    /// </summary>
    public static ValueComparer<T> NullableComparer<T>() where T : class => new(
        (a, b) => JsonSerializer.Serialize(a, Options) == JsonSerializer.Serialize(b, Options),
        v => v == null ? 0 : JsonSerializer.Serialize(v, Options).GetHashCode(),
        v => v == null ? null! : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Options), Options)!);

    /// <summary>
    /// The hash comes from the same JSON text as equality, so equal values always hash alike.
    /// </summary>
    public static ValueComparer<T> Comparer<T>() where T : new() => new(
        (a, b) => JsonSerializer.Serialize(a, Options) == JsonSerializer.Serialize(b, Options),
        v => JsonSerializer.Serialize(v, Options).GetHashCode(),
        v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Options), Options) ?? new T());
}
