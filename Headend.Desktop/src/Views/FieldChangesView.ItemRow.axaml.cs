/*
 * Code-behind for a user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class FieldChangesView : UserControl
{
    public FieldChangesView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
