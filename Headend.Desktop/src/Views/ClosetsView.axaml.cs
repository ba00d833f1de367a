using Avalonia.Controls;

namespace Headend.Desktop.Views;

public partial class ClosetsView : UserControl
{
    /// <summary>
    /// BuildLayout builds the page in code; without it the view shows nothing.
    /// </summary>
    public ClosetsView() => BuildLayout();
}
