/*
 * Avalonia user control whose code-behind just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Headend.Desktop.Views;

public partial class PartsView : UserControl
{
    public PartsView()
    {
        // Builds the child controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
