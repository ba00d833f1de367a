/*
 * Code-behind that sends a double-tap on the Changes control to the view model's open command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class FieldChangeBoardView : UserControl
{
    public FieldChangeBoardView()
    {
        InitializeComponent();
        // Open the job the selected change belongs to.
        Changes.DoubleTapped += (_, _) =>
        {
            // Does nothing unless the DataContext is that view model.
            if (DataContext is FieldChangeBoardViewModel vm) vm.OpenCommand.Execute(null);
        };
    }
}
