using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Controls;

/// <summary>
/// Resolves the text typed into an AutoCompleteBox against whatever its ItemsSource
/// currently holds when focus leaves the box or Enter is pressed, so a fully-typed
/// part number selects its part without picking it from the drop-down.
/// </summary>
public static class PartPickerCommit
{
    public static void Register()
    {
        // Handlers are class-wide, so every AutoCompleteBox in the app resolves its text this way.
        InputElement.LostFocusEvent.AddClassHandler<AutoCompleteBox>((box, _) => Commit(box), RoutingStrategies.Bubble);
        InputElement.KeyDownEvent.AddClassHandler<AutoCompleteBox>((box, e) =>
        {
            // Tunnel lets this run before the box itself handles Enter.
            if (e.Key == Key.Enter) Commit(box);
        }, RoutingStrategies.Tunnel);
        // A pick cleared from outside (another row bound, a clear button) empties the box too;
        // otherwise it shows the last search text, which Commit would put on the new row. It is
        // emptied after the UI turn, in which the box puts its old search text back.
        AutoCompleteBox.SelectedItemProperty.Changed.AddClassHandler<AutoCompleteBox>((box, e) =>
        {
            if (e.NewValue is null && !box.IsKeyboardFocusWithin)
                Dispatcher.UIThread.Post(() => { if (box.SelectedItem is null) box.Text = ""; });
        });
    }

    private static void Commit(AutoCompleteBox box)
    {
        string text = (box.Text ?? "").Trim();
        if (text.Length == 0 || box.ItemsSource is null) return;
        var items = box.ItemsSource.OfType<PartOption>().ToList();
        if (items.Count == 0) return;
        // The box already shows its selected part, so it is left as it is.
        if (box.SelectedItem is PartOption cur && cur.Display == text) return;

        // Most specific match first: an exact description, then an exact item/part
        // number, then a single substring hit. An ambiguous match resolves to nothing
        // rather than to a wrong part.
        PartOption? hit =
            Unique(items.Where(o => o.Display.Equals(text, StringComparison.OrdinalIgnoreCase))) ??
            Unique(items.Where(o => o.Part.PartNumber.Equals(text, StringComparison.OrdinalIgnoreCase)
                                 || (o.Part.Q360?.ItemCode ?? "").Equals(text, StringComparison.OrdinalIgnoreCase))) ??
            Unique(items.Where(o => PartOption.Matches(text, o)));

        if (hit is not null) box.SelectedItem = hit;
    }

    private static PartOption? Unique(IEnumerable<PartOption> list)
    {
        // Reads at most two items: one means a unique match, none or two means no match.
        var one = list.Take(2).ToList();
        return one.Count == 1 ? one[0] : null;
    }
}
