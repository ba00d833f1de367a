using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class SubmittalsView : UserControl
{
    private static class CommentRowTemplates
    {
        public static Control BuildResponseEditor()
        {
            var editor = new TextBox
            {
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                MinHeight = 60d
            };
            editor.Bind(TextBox.TextProperty, new Binding("Response"));
            return editor;
        }

        public static Control BuildStatusPicker()
        {
            var picker = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = CommentRowVm.StatusChoices
            };
            // Bindings carry no source, so they resolve against each row's data context, the
            // comment row.
            picker.Bind(ComboBox.SelectedItemProperty, new Binding("Status"));
            picker.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            return picker;
        }
    }
}
