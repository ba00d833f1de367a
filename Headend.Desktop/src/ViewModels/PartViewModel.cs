/*
 * Editable view-model rows for the part editor. PortRow copies a PortSpec into observable
 * properties that the editor binds to, and ToSpec builds a new spec from the edited values.
 * UsedForOption pairs a fixed component type with a checkbox state.
 */
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Desktop.ViewModels;

/// <summary>One editable port row.</summary>
public sealed partial class PortRow : ObservableObject
{
    public PortRow(PortSpec spec)
    {
        Type = PortTypes.Get(spec.TypeKey);
        Direction = spec.Direction;
        CountValue = spec.Count;
        Note = spec.Note;
    }

    [ObservableProperty] public partial PortType Type { get; set; }
    [ObservableProperty] public partial PortDirection Direction { get; set; }
    /// <summary>
    /// CountValue is a nullable decimal so that an empty input field is allowed. Count reads null
    /// as 0 and truncates any fraction, so 2.7 becomes 2.
    /// </summary>
    [ObservableProperty] public partial decimal? CountValue { get; set; }
    [ObservableProperty] public partial string Note { get; set; }

    public int Count => (int)(CountValue ?? 0);

    /// <summary>
    /// ToSpec uses the truncated Count and a trimmed Note, so stray spaces around the note are not
    /// saved.
    /// </summary>
    public PortSpec ToSpec() => new()
    {
        TypeKey = Type.Key,
        Direction = Direction,
        Count = Count,
        Note = Note.Trim()
    };
}

/// <summary>One toggleable entry for the "used for" picker.</summary>
public sealed partial class UsedForOption : ObservableObject
{
    public UsedForOption(ComponentType type) => Type = type;

    public ComponentType Type { get; }

    [ObservableProperty] public partial bool IsChecked { get; set; }
}
