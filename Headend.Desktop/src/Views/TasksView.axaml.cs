/*
 * Links the task grid to a TasksViewModel: the model reads the live grid selection through a
 * callback set on load, the selected row is kept in view, and Delete runs the model's delete
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Headend.Desktop.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace Headend.Desktop.Views;

public partial class TasksView : UserControl
{
    public TasksView()
    {
        InitializeComponent();

        // Bind the grid's runtime selection to the VM's ReadSelection callback
        Loaded += (_, _) =>
        {
            // Set only if the DataContext is already a TasksViewModel when Loaded fires; the
            // lambda rereads SelectedItems on each call.
            if (DataContext is TasksViewModel vm)
                vm.ReadSelection = () => TaskGrid.SelectedItems
                    .OfType<TaskRowVm>()
                    .Select(r => r.Task)
                    .ToList();
            // A task picked from elsewhere (the Tasks board, a field change) is brought into view.
            Avalonia.Threading.Dispatcher.UIThread.Post(ShowSelected, Avalonia.Threading.DispatcherPriority.Background);
        };
        TaskGrid.SelectionChanged += (_, _) => ShowSelected();
    }

    private void ShowSelected()
    {
        if (TaskGrid.SelectedItem is { } row) TaskGrid.ScrollIntoView(row, null);
    }

    private List<Headend.Core.Scheduling.JobTask> GetSelected() =>
        TaskGrid.SelectedItems.OfType<TaskRowVm>().Select(r => r.Task).ToList();

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        if (DataContext is not TasksViewModel vm) return;
        if (vm.DeleteTaskCommand.CanExecute(null)) vm.DeleteTaskCommand.Execute(null);
        // Marked handled even when the command cannot execute, so Delete goes no further once a
        // TasksViewModel is present.
        e.Handled = true;
    }
}
