namespace Headend.Integrations.DataSheets;

/// <summary>What a folder walk worked out, before anything is written.</summary>
public sealed class DataSheetPlan
{
    /// <summary>Files to attach, each named by the part it is for.</summary>
    public List<DataSheetMatch> ToAdd { get; } = [];

    public int AlreadyAttached { get; set; }
    public int PdfsFound { get; set; }

    /// <summary>Part numbers the manifest names that are not in the database.</summary>
    public List<string> NotFound { get; } = [];

    /// <summary>PDFs no manifest row and no part number matched.</summary>
    public List<string> Unmatched { get; } = [];

    /// <summary>
    /// The same file attached to two parts counts once here, and paths that differ only in case
    /// count as one file.
    /// </summary>
    public int FileCount => ToAdd.Select(m => m.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Parts are counted by Id, so two parts sharing a number still count as two.
    /// </summary>
    public int PartCount => ToAdd.Select(m => m.Part.Id).Distinct().Count();
}
