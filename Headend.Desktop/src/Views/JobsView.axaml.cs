/*
 * A double-tap handler passes the bound view model's selected item to its open command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class JobsView : UserControl
{
    public JobsView() => InitializeComponent();

    private void OnDoubleTapped(object? s, TappedEventArgs e)
    {
        // Does nothing unless a JobsViewModel is bound and has a selection.
        if (DataContext is JobsViewModel vm && vm.Selected is not null)
            vm.OpenCommand.Execute(vm.Selected);
    }
}
