using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;

namespace Headend.Desktop.Views;

/// <summary>AXAML for the desktop field-change list. Two row shapes:
/// a header cell with the field and its original and current values,
/// and a simple horizontal converter status row.</summary>
public partial class FieldChangesView : UserControl
{
}
