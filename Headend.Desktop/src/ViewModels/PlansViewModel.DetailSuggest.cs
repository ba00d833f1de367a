/*
 * Small view-models behind the Plans page's detail lists. DetailChoiceVm wraps a suggestion with a
 * Use checkbox and builds its explanation text. PlacedDetailVm compares a placed detail with its
 * saved standard to produce a status, and reports ShowCovers edits to the owning PlansViewModel.
 * DoorItemCheck pairs a key and a label with an on/off flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Plans;
using Headend.Data;

namespace Headend.Desktop.ViewModels;

/// <summary>One detail standard suggested for this job, with whether to use it.</summary>
public sealed partial class DetailChoiceVm : ObservableObject
{
    private readonly DetailSuggestion _suggestion;

    public DetailChoiceVm(DetailSuggestion s) => _suggestion = s;

    public DetailTemplate Template => _suggestion.Template;
    public string Name => _suggestion.Template.Name;
    public string Covers => _suggestion.Covers;
    /// <summary>
    /// On-job suggestions lead with "Already on this job" and append any reason after " · ". Others
    /// show the reason, or a fallback when it is empty.
    /// </summary>
    public string Why => _suggestion.OnJob
        ? "Already on this job" + (_suggestion.Why.Length > 0 ? " · " + _suggestion.Why : "")
        : (_suggestion.Why.Length > 0 ? _suggestion.Why : "Not linked to anything on this job");

    [ObservableProperty]
    public partial bool Use { get; set; }
}

/// <summary>One detail placed on the blueprint.</summary>
public sealed class PlacedDetailVm
{
    private readonly DetailTemplate? _template;
    private readonly PlansViewModel _owner;

    public PlacedDetailVm(PlacedDetail d, DetailTemplate? template, PlansViewModel owner) =>
        (Detail, _template, _owner) = (d, template, owner);

    public PlacedDetail Detail { get; }
    public string Name => Detail.Name;
    public string CoversText => "Show doors under it: " + Detail.Covers;
    /// <summary>
    /// A null template with no TemplateId was never saved. A TemplateId with no template means the
    /// standard is gone. Otherwise, a placed revision 3 against standard revision 4 reports a newer
    /// standard, while equal revisions give an empty status.
    /// </summary>
    public string State => _template is null
        ? (Detail.TemplateId is null ? "Not saved as a standard" : "Saved standard was deleted")
        : Detail.TemplateRevision >= _template.Revision ? "" : "A newer standard is saved";
    public bool ShowCovers
    {
        get => Detail.ShowCovers;
        set
        {
            // Setting the same value returns early, so DetailEdited runs only on real changes.
            if (Detail.ShowCovers == value)
            {
                return;
            }
            Detail.ShowCovers = value;
            _owner.DetailEdited();
        }
    }
    public bool HasCovers => Detail.Covers.Length > 0;
    /// <summary>
    /// True only for the unsaved, deleted or outdated statuses.
    /// </summary>
    public bool HasState => State.Length > 0;
}

/// <summary>One door item, with a check for whether it is on.</summary>
public sealed partial class DoorItemCheck : ObservableObject
{
    public DoorItemCheck(string key, string label) => (Key, Label) = (key, label);

    public string Key { get; }
    public string Label { get; }

    [ObservableProperty]
    public partial bool On { get; set; }
}
