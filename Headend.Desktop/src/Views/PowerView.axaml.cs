using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

/// <summary>
/// The Power-supply tab. This is READ-ONLY presentation: the view-model
/// projects the battery calculation into tables. The view just lays rows out
/// and colours the result.
/// </summary>
public partial class PowerView : UserControl
{
    /// <summary>
    /// Builds the visual tree from PowerView.axaml; bindings resolve against a PowerViewModel
    /// supplied as DataContext.
    /// </summary>
    public PowerView() => InitializeComponent();
}
