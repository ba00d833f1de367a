using Headend.Core.Jobs;
using Headend.Core.Scheduling;

namespace Headend.Core.Drawing;

public sealed class CompanyStandards
{
    public string CompanyName { get; set; } = "";
    public string? Tagline { get; set; }
    public List<string> AddressLines { get; set; } = [];
    public string? Website { get; set; }
    public string? Disclaimer { get; set; } = "These Drawings are the property of the Company and are to be used exclusively in conjunction with said Company's project to which they refer. These Drawings are confidential and shall be used only for the project for which they are issued and are not to be duplicated or distributed without the Company's written authorization. This is an electronically produced drawing.";

    /// <summary>Logo image key ("data:image/png;base64,…"); empty = none.</summary>
    public string LogoKey { get; set; } = "";

    /// <summary>Logo box width ÷ height. Mark-only logos are square (1.0); a wordmark
    /// logo (name baked into the image) is wider.</summary>
    public double LogoAspect { get; set; } = 1;

    /// <summary>True when the logo image already carries the wordmark.</summary>
    public bool NameWithLogo { get; set; }

    /// <summary>Sheet size in inches: 36×24.</summary>
    public double SheetWidth { get; set; } = 36;
    public double SheetHeight { get; set; } = 24;

    /// <summary>Sheet number prefix: title sheet "AD.0", then plans "AD.1", "AD.2", …</summary>
    public string SheetNumberPrefix { get; set; } = "AD.";

    public string ByUsText { get; set; } = "";
    public WorkCalendar Calendar { get; set; } = new();

    /// <summary>
    /// Conductor styles the job's one-click cable-run button stamps onto field changes.
    /// </summary>
    public List<CableType> CableTypes { get; set; } = [];
    public List<CustomItemType> CustomItems { get; set; } = [];

    /// <summary>Installer schedule checklists; null = starter library.</summary>
    public List<ChecklistTemplate>? ChecklistTemplates { get; set; }

    /// <summary>
    /// The starters are only returned, never stored, so saved standards keep null until a template
    /// list is set.
    /// </summary>
    public List<ChecklistTemplate> TemplatesOrStarters() => ChecklistTemplates ?? Headend.Core.Scheduling.ChecklistTemplates.Starters();

    public CompanyStandards Clone()
    {
        // The shallow copy shares every list and the calendar, so each is replaced below to keep
        // edits on the clone from reaching the original.
        var c = (CompanyStandards)MemberwiseClone();
        c.AddressLines = [.. AddressLines];
        c.CableTypes = CableTypes.Select(t => t with { }).ToList();
        // A null list or calendar, such as one left by loading saved settings, comes back as empty
        // or default on the clone.
        c.CustomItems = (CustomItems ?? []).Select(t => t with { }).ToList();
        c.Calendar = (Calendar ?? new()).Clone();
        // A null template list stays null on the clone, so the clone still falls back to the
        // starter library.
        c.ChecklistTemplates = ChecklistTemplates?.Select(t => t.Clone()).ToList();
        return c;
    }
}
