using Avalonia.Controls;

namespace Headend.Desktop.Views;

/// <summary>The Problems tab: the design check list, each with a Go to its tab and item.</summary>
public partial class ProblemsView : UserControl
{
    public ProblemsView() => InitializeComponent();
}
