/*
 * Builds, in code, the controls for a comment row's response and status cells: a wrapping
 * multi-line editor and a wrapping read-only text, both bound to Response, plus a status picker
 * bound to Status. Each call returns a fresh control.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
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
            // AcceptsReturn lets Enter add line breaks inside the response instead of leaving the
            // editor.
            var editor = new TextBox
            {
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                MinHeight = 60d
            };
            editor.Bind(TextBox.TextProperty, new Binding("Response"));
            return editor;
        }

        public static Control BuildResponseCell()
        {
            // Read-only display of the same Response value the editor changes.
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(6, 4, 6, 4) };
            text.Bind(TextBlock.TextProperty, new Binding("Response"));
            return text;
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
            // When CanEdit is false the picker is disabled, so the status still shows but cannot
            // be changed here.
            picker.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
            return picker;
        }
    }
}
