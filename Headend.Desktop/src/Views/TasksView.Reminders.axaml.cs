/*
 * Constructs the user control and loads its layout from the paired Avalonia markup.
 */
using Avalonia.Controls;

namespace Headend.Desktop.Views;

public partial class TasksView : UserControl
{
    public TasksView()
    {
        InitializeComponent();
    }
}
