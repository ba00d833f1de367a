using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class JobOverviewView : UserControl
{
    /// <summary>
    /// Code-behind for the job overview screen; InitializeComponent builds the layout in code.
    /// </summary>
    public JobOverviewView()
    {
        // Must run first so named controls from the XAML exist before use.
        InitializeComponent();
    }
}
