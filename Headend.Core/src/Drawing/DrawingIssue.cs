namespace Headend.Core.Drawing;

/// <summary>
/// One issue of a job's drawing set (revision 0, 1, ...): when, why and by whom, and the content
/// hash of every sheet it carried, so the next build can tell which sheets changed since.
/// </summary>
public sealed class DrawingIssue
{
    /// <summary>Revision number; the first issue is 0.</summary>
    public int Number { get; set; }
    public DateTimeOffset Date { get; set; }
    public string Description { get; set; } = "";
    /// <summary>"PRELIMINARY", "ISSUED FOR CONSTRUCTION", "AS-BUILT"...</summary>
    public string Status { get; set; } = "";
    public string IssuedBy { get; set; } = "";

    /// <summary>Sheet key → content hash of the sheet as issued.</summary>
    public Dictionary<string, string> SheetHashes { get; set; } = new();

    /// <summary>Sheet key → initials of whoever changed the sheet for this issue.</summary>
    public Dictionary<string, string> ChangedBy { get; set; } = new();

    /// <summary>The revision as the title block shows it.</summary>
    public string Label => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
