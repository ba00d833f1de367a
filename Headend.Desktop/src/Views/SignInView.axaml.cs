/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;

namespace Headend.Desktop.Views;

public partial class SignInView : UserControl
{
    public SignInView()
    {
        // Builds the controls declared in the matching AXAML file.
        InitializeComponent();
    }
}
