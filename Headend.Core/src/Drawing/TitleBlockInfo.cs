namespace Headend.Core.Drawing;

/// <summary>Everything the title block renders.</summary>
public sealed record TitleBlockInfo
{
    /// <summary>Company-wide standards — also where <see cref="CompanyStandards.LogoPath"/> lives.</summary>
    public required CompanyStandards Standards { get; init; }

    /// <summary>
    /// Text fields default to empty strings rather than null, so the renderer can print them
    /// without checks.
    /// </summary>
    public string Project { get; init; } = "";

    /// <summary>
    /// The job number is shown as given, with no formatting applied.
    /// </summary>
    public string JobNumber { get; init; } = "";

    /// <summary>Project address line(s), already joined for display ("123 Main St., Anytown, SC 29000").</summary>
    public string Address { get; init; } = "";

    /// <summary>Drawing date, displayed as given (e.g. "8/18/07").</summary>
    public string Date { get; init; } = "";

    /// <summary>
    /// The drawn-by value is expected to hold initials, as in the revision rows.
    /// </summary>
    public string DrawnBy { get; init; } = "";

    /// <summary>
    /// The default scale suits schematic sheets, and callers override it only for drawings at a
    /// true scale.
    /// </summary>
    public string Scale { get; init; } = "NOT TO SCALE";

    /// <summary>"PRELIMINARY" until a real drawing number is assigned.</summary>
    public string Status { get; init; } = "PRELIMINARY";

    /// <summary>
    /// Revisions defaults to an empty list, so a title block with no revisions renders no rows
    /// instead of failing.
    /// </summary>
    public IReadOnlyList<RevisionLine> Revisions { get; init; } = [];

    /// <summary>Optional drawing override for the logo; <see langword="null"/> falls back to
    /// <see cref="CompanyStandards.LogoPath"/>.</summary>
    public string? LogoPath { get; init; }
}

/// <summary>One row of the title block's revision block: rev "-", then date, description, by.</summary>
/// <param name="Rev">Revision mark, e.g. "-", "A", "B".</param>
/// <param name="Date">Displayed as given.</param>
/// <param name="Description">E.g. "FOR CONSTRUCTION".</param>
/// <param name="By">Initials.</param>
public sealed record RevisionLine(string Rev, string Date, string Description, string By);
