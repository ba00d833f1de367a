using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Text.Json;

namespace Headend.Desktop.Views;

/// <summary>
/// Adds a per-page "Columns…" picker to any DataGrid that carries a key. Which columns are
/// hidden persists under that same key like every other preference.
///
/// Usage: one attached line per DataGrid, no per-view wiring —
///     <DataGrid views:ColumnPicker.Key="bookings">…</DataGrid>
///   optionally, to put a button for it somewhere on the page:
///     <Button views:ColumnPicker.Target="{Binding #Grid}" Content="Columns…"/>
/// Right-clicking a column header of a keyed grid opens the picker as well.
/// </summary>
public static class ColumnPicker
{
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, string?>("Key", typeof(ColumnPicker));

    public static readonly AttachedProperty<DataGrid?> TargetProperty =
        AvaloniaProperty.RegisterAttached<Button, DataGrid?>("Target", typeof(ColumnPicker));

    /// <summary>
    /// Optional human name for a column. Needed when the header is a template (custom header
    /// content has no plain Header string to pick up).
    /// </summary>
    public static readonly AttachedProperty<string?> LabelProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, string?>("Label", typeof(ColumnPicker));

    /// <summary>The name a column goes by in the picker and in the saved list. Persisted by
    /// name, so letting it drift changes what's hidden — keep it stable.</summary>
    public static string LabelOf(DataGridColumn c)
        => GetLabel(c) ?? (c.Header switch { string s => s, TextBlock { Text: { } t } tb => ToolTip.GetTip(tb) as string ?? t, _ => "" });
    public static string? GetKey(DataGrid g) => g.GetValue(KeyProperty);
    public static void SetKey(DataGrid g, string? v) => g.SetValue(KeyProperty, v);
    public static DataGrid? GetTarget(Button b) => b.GetValue(TargetProperty);
    public static void SetTarget(Button b, DataGrid? v) => b.SetValue(TargetProperty, v);
    public static string? GetLabel(DataGridColumn c) => c.GetValue(LabelProperty);
    public static void SetLabel(DataGridColumn c, string? v) => c.SetValue(LabelProperty, v);

    private static readonly HashSet<DataGrid> Hooked = [];

    static ColumnPicker()
    {
        // When a grid doesn't sort, let the header hold the sort-icon column at 0 instead of
        // its template floor.
        DataGridColumnHeader.TemplateAppliedEvent.AddClassHandler<DataGridColumnHeader>((h, e) =>
        {
            // Only templates whose sort icon sits in a Grid with at least two columns are touched;
            // any other header template is left alone.
            if (e.NameScope.Find<Control>("SortIcon")?.Parent is not Grid g
                || g.ColumnDefinitions.Count < 2)
                return;
            void overrideFloor()
            {
                var owner = h.FindAncestorOfType<DataGrid>();
                if (owner is { CanUserSortColumns: false })
                    g.ColumnDefinitions[1].MinWidth = 0;   // column 0 holds the header content
            }
            overrideFloor();
            // Re-run on attach because a header can be templated before it joins a DataGrid, when
            // FindAncestorOfType still returns null.
            h.AttachedToVisualTree += (_, _) => overrideFloor();
        });

        KeyProperty.Changed.AddClassHandler<DataGrid>((g, _) => Hook(g));
        TargetProperty.Changed.AddClassHandler<Button>((b, _) =>
        {
            b.Click -= OnButtonClick;   // a reload can rebind the same button to a new grid
            b.Click += OnButtonClick;
        });
    }

    private static void Hook(DataGrid g)
    {
        // One set of handlers per grid instance even if Key is set again; the set holds each grid
        // for the life of the app.
        if (!Hooked.Add(g)) return;

        // Saved choices are applied on every Loaded, so a grid that is reattached picks up the
        // file state again.
        g.Loaded += (_, _) => ApplySaved(g);

        // Keyed grids: hitting the Columns… button is only half discoverable — the header
        // text is right there and right-clicking it is the gesture everyone already knows.
        g.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Tunnel routing sees the press before the header's own handling; marking it handled
            // stops sorting or selection from also reacting.
            if (!e.GetCurrentPoint(g).Properties.IsRightButtonPressed
                || (e.Source as Visual)?.FindAncestorOfType<DataGridColumnHeader>() is not { } header)
                return;
            Open(g, header);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Right-click a cell → copy its value.
        g.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(g).Properties.IsRightButtonPressed
                || (e.Source as Visual)?.FindAncestorOfType<DataGridCell>() is not { } cell)
                return;
            var text = CellText(cell);
            if (text is not { Length: > 0 }) return;
            // Long values are cut to 40 characters in the menu label only; the full text is what
            // gets copied.
            var copy = new MenuItem { Header = $"Copy \"{(text.Length > 40 ? text[..40] + "…" : text)}\"" };
            copy.Click += (_, _) => _ = CopyAsync(g, text);
            new ContextMenu { Items = { copy } }.Open(cell);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Ctrl/Cmd+C copies the current cell.
        g.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Either Control or Meta counts, so the same shortcut works as Ctrl+C and Cmd+C.
            if (e.Key != Key.C || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0
                || e.Source is TextBox       // editing a cell, or copying selected text — don't hijack
                || g.SelectedItems.Count > 1     // several rows selected: leave that copy to the grid
                || g.SelectedItem is null || g.CurrentColumn is null
                || g.CurrentColumn.GetCellContent(g.SelectedItem) is not { } content
                || content.FindAncestorOfType<DataGridCell>() is not { } cell)
                return;
            // An empty or whitespace-only cell leaves the key unhandled, so the grid's own copy
            // still runs.
            var text = CellText(cell);
            if (text is not { Length: > 0 }) return;
            _ = CopyAsync(g, text);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    private static void ApplySaved(DataGrid g)
    {
        var key = GetKey(g);
        if (key is null) return;
        // A missing key means nothing is hidden for this grid.
        var hidden = Load().GetValueOrDefault(key) ?? [];
        foreach (var c in g.Columns)
        {
            var l = LabelOf(c);
            // Columns with an empty label are never hidden or shown here; a saved name that
            // matches no column is kept in the file untouched.
            if (l.Length > 0) c.IsVisible = !hidden.Contains(l);   // unknown names are kept
        }
    }

    /// <summary>Text of the label-shaped content in a cell, wherever the cell puts it.</summary>
    public static string? CellText(DataGridCell cell)
        => cell.GetVisualDescendants().OfType<TextBlock>()
            .Select(t => t.Text?.Trim()).FirstOrDefault(t => !string.IsNullOrEmpty(t));

    private static async Task CopyAsync(Visual v, string text)
    {
        if (TopLevel.GetTopLevel(v)?.Clipboard is { } cb)
            await cb.SetTextAsync(text);
    }

    private static void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && GetTarget(b) is { } g) Open(g, b);
    }

    // Override the location with HEADEND_DATA.
    private static string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("HEADEND_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeadendData"),
        "hidden-columns.json");

    /// <summary>
    /// Read from disk once per process; later changes go through this same dictionary, so the file
    /// is never re-read.
    /// </summary>
    private static Dictionary<string, List<string>>? _cache;

    /// <summary>Grid key → names of the columns that are hidden. Plain JSON.</summary>
    private static Dictionary<string, List<string>> Load()
    {
        if (_cache is not null) return _cache;
        try
        {
            // A file that parses to null counts as empty rather than failing.
            _cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file falls back to no hidden columns; the next Save
            // overwrites it with the in-memory state.
            _cache = [];
        }
        return _cache;
    }

    private static void Save(string key, List<DataGridColumn> cols)
    {
        var all = Load();
        // Only this grid's entry is replaced; entries for other keys are written back as loaded.
        all[key] = [.. cols.Where(c => !c.IsVisible).Select(LabelOf)];
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole map is rewritten on each toggle; write failures are swallowed, so the
            // choice still holds for this session.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void Open(DataGrid g, Control anchor)
    {
        var key = GetKey(g);
        if (key is null) return;
        // Only labelled columns are offered, matching what ApplySaved and Save can persist.
        var cols = g.Columns.Where(c => LabelOf(c).Length > 0).ToList();
        if (cols.Count == 0) return;

        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = "Columns to show", FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 4) });
        List<CheckBox> boxes = [];
        foreach (var c in cols)
        {
            var box = new CheckBox { Content = LabelOf(c), IsChecked = c.IsVisible, Tag = c };
            box.IsCheckedChanged += (_, _) =>
            {
                // Never let the last visible column go: an empty header row helps nobody.
                if (!(box.IsChecked ?? false) && cols.All(x => x == c || !x.IsVisible))
                {
                    // Setting IsChecked back re-enters this handler with true, which shows the
                    // column and saves again.
                    box.IsChecked = true;
                    return;
                }
                c.IsVisible = box.IsChecked is true;
                Save(key, cols);
            };
            boxes.Add(box);
        }
        var list = new StackPanel();
        list.Children.AddRange(boxes);
        panel.Children.Add(new ScrollViewer { MaxHeight = 420, Content = list });   // very wide grids scroll instead of going off-screen
        var reset = new Button { Content = "Show all", Margin = new Avalonia.Thickness(0, 6, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // Each box's own handler shows its column and saves, so "Show all" writes the file once
        // per box that changes.
        reset.Click += (_, _) => boxes.ForEach(b => b.IsChecked = true);
        panel.Children.Add(reset);

        new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft }.ShowAt(anchor);
    }
}
