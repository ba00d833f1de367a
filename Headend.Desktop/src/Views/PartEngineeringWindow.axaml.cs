/*
 * Avalonia dialog window that closes itself, returning false when cancelled and true when saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Headend.Desktop.Views;

public partial class PartEngineeringWindow : Window
{
    public PartEngineeringWindow() => InitializeComponent();
    private void OnCancel(object? s, RoutedEventArgs e) => Close(false);
    /// <summary>
    /// A caller awaiting ShowDialog receives true here.
    /// </summary>
    private void OnSave(object? s, RoutedEventArgs e) => Close(true);
}
