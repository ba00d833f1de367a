using Avalonia.Controls;

namespace Headend.Desktop.Views;

public partial class ClosetsView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; without it the view shows nothing.
    /// </summary>
    public ClosetsView() => InitializeComponent();
}
