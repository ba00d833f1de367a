/*
 * Code-behind for an Avalonia user control whose layout comes from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Headend.Desktop.Views;

public partial class DrawingsView : UserControl
{
    public DrawingsView()
    {
        // Builds the control's children from that markup, so it must run in the constructor.
        this.InitializeComponent();
    }
}
