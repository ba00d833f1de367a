/*
 * Turns a double-tap on the task list into the bound view model's open command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class TaskBoardView : UserControl
{
    public TaskBoardView()
    {
        InitializeComponent();
        Tasks.DoubleTapped += (_, _) =>
        {
            // Does nothing while DataContext is unset or holds another type.
            if (DataContext is TaskBoardViewModel m) m.OpenCommand.Execute(null);
        };
    }
}
