using CommunityToolkit.Mvvm.ComponentModel;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Base for rows in the editable detail grids. <see cref="RefreshAll"/> re-raises every property
/// so the row reflects the object it was opened on.
/// </summary>
public abstract class RowBase : ObservableObject
{
    /// <summary>
    /// An empty property name tells WPF-style bindings that every property changed, so one call
    /// refreshes the whole row.
    /// </summary>
    public void RefreshAll() => OnPropertyChanged(string.Empty);
}
