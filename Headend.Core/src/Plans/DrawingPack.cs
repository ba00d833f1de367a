/*
 * Turns a list of drawing entities into gzip-compressed JSON bytes and back. Save serializes into
 * a memory stream through a gzip stream. Load decompresses a stream and deserializes it, turning
 * JSON or gzip format failures into one InvalidDataException. LoadFile opens a path and hands the
 * stream to Load. Both directions share Options, so enums are written and read as names.
 */
namespace Headend.Core.Plans;

/// <summary>
/// Reads and writes .hedraw — a drawing's entities gzipped as JSON, for moving between
/// machines.
/// </summary>
public static class DrawingPack
{
    public const string Extension = ".hedraw";

    /// <summary>
    /// Enums are stored as their names rather than numbers, and null properties such as Group or
    /// LocationId are left out when writing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] Save(IEnumerable<CadEntity> shapes)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the gzip stream is disposed, and that dispose must
        // finish before ToArray so the final compressed block is written.
        using (var gz = new System.IO.Compression.GZipStream(
            ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            System.Text.Json.JsonSerializer.Serialize(gz, shapes.ToList(), Options);
        return ms.ToArray();
    }

    /// <summary>A corrupt or foreign file throws InvalidDataException — callers show the message.</summary>
    public static List<CadEntity> Load(Stream stream)
    {
        try
        {
            using var gz = new System.IO.Compression.GZipStream(
                stream, System.IO.Compression.CompressionMode.Decompress);
            // A file whose JSON is the literal null loads as an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<List<CadEntity>>(gz, Options) ?? [];
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or System.IO.InvalidDataException)
        {
            // Only JSON and gzip format errors are rewrapped; other exceptions, such as IO errors,
            // pass through unchanged.
            throw new InvalidDataException(
                "That library drawing's file is damaged. Import the drawing again.", ex);
        }
    }

    public static List<CadEntity> LoadFile(string path)
    {
        using var file = File.OpenRead(path);
        return Load(file);
    }
}
