/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
namespace Headend.Desktop.Views;

using Avalonia.Controls;

public partial class FieldChangesView : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from its XAML markup.
    /// </summary>
    public FieldChangesView() => InitializeComponent();
}
