using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class JobOverviewView : UserControl
{
    /// <summary>
    /// Code-behind for the job overview screen; layout comes from the paired XAML.
    /// </summary>
    public JobOverviewView()
    {
        // Must run first so named controls from the XAML exist before use.
        InitializeComponent();
    }
}
