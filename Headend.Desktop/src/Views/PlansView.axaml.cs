/*
 * Code-behind that passes keyboard and layer-toggle events from the plans view to its
 * PlansViewModel and lets that view model move focus to the command box; each handler does nothing
 * unless DataContext is a PlansViewModel.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class PlansView : UserControl
{
    public PlansView() => InitializeComponent();

    private void OnCommandKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not PlansViewModel vm) return;
        if (e.Key == Key.Enter)
        {
            // Enter runs the typed command; marking the event handled stops it from being
            // processed further.
            vm.RunCommandCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape clears the command text and moves focus back to the canvas if it exists.
            vm.CommandText = "";
            Canvas?.Focus();
            e.Handled = true;
        }
    }

    private void OnLayerToggled(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not PlansViewModel vm) return;
        if (vm.SelectedPlan == null) return;
        // Assigns a new list holding the same layers, so Layers gets a different reference before
        // EndChange and the canvas redraw.
        vm.SelectedPlan.Layers = vm.SelectedPlan.Layers.ToList();
        vm.EndChange();
        Canvas?.InvalidateVisual();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not PlansViewModel vm) return;
        vm.Attach(Canvas);
        vm.FocusCommandLine += FocusCommandBox;
    }

    private void FocusCommandBox()
    {
        CommandBox.Focus();
        // Puts the caret after the last character; a null Text gives index 0.
        CommandBox.CaretIndex = CommandBox.Text?.Length ?? 0;
    }
}
