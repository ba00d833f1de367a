/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class SoldView : UserControl
{
    public SoldView()
    {
        // Builds the controls declared in the matching AXAML markup.
        InitializeComponent();
    }

}
