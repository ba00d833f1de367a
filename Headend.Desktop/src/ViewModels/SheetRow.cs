using Headend.Core.Drawing;

namespace Headend.Desktop.ViewModels;

/// <summary>A drawing sheet in a list — its number and title, plus a status label.</summary>
public sealed class SheetRow(Sheet sheet, string status)
{
    /// <summary>
    /// The status label is fixed at construction; a changed status needs a new row.
    /// </summary>
    public Sheet Sheet { get; } = sheet;
    public string Number => Sheet.Number;
    public string Title => Sheet.Title;
    public string Status { get; } = status;
}
