/*
 * Relays list selection changes to the DoorsViewModel's ApplySelection.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class DoorsView : UserControl
{
    /// <summary>
    /// Silently ignored unless DataContext is a DoorsViewModel.
    /// </summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => (DataContext as DoorsViewModel)?.ApplySelection();
}
