/*
 * Double-tapping a plan row sends that row's playlist plan to the view model, which applies it to
 * all.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Headend.Core.Interfaces;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class PlansView : UserControl
{
    private void OnPlanRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // If the row holds no plan item or the view has no PlansViewModel, the event goes
        // unhandled.
        if (sender is Control c && c.DataContext is IPlaylistPlanService.PlaylistPlanItem item &&
            DataContext is PlansViewModel vm)
        {
            // Not awaited, so the handler returns at once.
            _ = vm.ApplyPlanToAllAsync(item);
            e.Handled = true;
        }
    }
}
