using Headend.Core.Library;

namespace Headend.Integrations.DataSheets;

/// <summary>A file on disk that belongs on a part.</summary>
public sealed record DataSheetMatch(Part Part, string FilePath)
{
    /// <summary>
    /// The name is derived from the path each time, so it always matches the file that gets
    /// attached.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
