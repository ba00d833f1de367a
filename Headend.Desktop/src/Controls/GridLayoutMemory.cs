using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Headend.Desktop.Controls;

/// <summary>
/// Keeps a DataGrid's column widths and drag-order across launches, written to
/// layouts/&lt;username&gt;.json under the data folder <see cref="Person"/> supplies.
/// Columns are keyed by their header, falling back to their index when there is none.
/// </summary>
public static class GridLayoutMemory
{
    private static string _file = "";
    private static Dictionary<string, List<ColumnState>> _saved = [];

    private static readonly object Gate = new();

    public static void Register()
    {
        // Runs on every Loaded, so a grid that is reattached gets its layout restored again, but
        // its events are hooked only once.
        Control.LoadedEvent.AddClassHandler<DataGrid>((g, _) =>
        {
            Restore(g);
            // ConditionalWeakTable drops its entry along with the grid, so hooking a grid never
            // keeps it alive.
            if (Hooked.TryGetValue(g, out var _)) return;
            Hooked.Add(g, new());
            g.ColumnReordered += (_, _) =>
            {
                Save(g);
            };
            g.DetachedFromVisualTree += (_, _) =>
            {
                Save(g);
            };
            // Resizing a column has no dedicated event short of the width notifications
            // firing on every single pixel of drag — release is the user-meaningful
            // moment, and Save skips unchanged layouts anyway.
            g.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Save(g), RoutingStrategies.Tunnel, handledEventsToo: true);
        }, RoutingStrategies.Direct);
    }

    private static string? KeyOf(DataGrid g)
    {
        UserControl? owner = g.FindAncestorOfType<UserControl>();
        // A grid outside any UserControl has no stable key and is neither restored nor saved.
        if (owner is null) return null;
        // Unnamed grids are told apart by their position among the owner's grids.
        string id = g.Name ?? "";
        if (string.IsNullOrEmpty(id))
        {
            List<DataGrid> peers = [.. owner.GetVisualDescendants().OfType<DataGrid>()];
            // The index depends on the owner's visual tree, so adding or reordering unnamed grids
            // moves their saved layouts onto other grids.
            id = $"#{peers.IndexOf(g)}";
        }
        return $"{owner.GetType().Name}/{id}";
    }

    private static readonly ConditionalWeakTable<DataGrid, object> Hooked = new();

    private static string ColumnKey(DataGridColumn c, int index)
        => c.Header as string is { Length: > 0 } h ? h : $"#{index}";

    private static void Restore(DataGrid g)
    {
        // Resizing and reordering are always switched on for remembered grids.
        g.CanUserResizeColumns = true;
        g.CanUserReorderColumns = true;
        string? key = KeyOf(g);
        if (key is null) return;
        EnsureFile();
        List<ColumnState>? saved;
        lock (Gate) saved = _saved.GetValueOrDefault(key);
        if (saved is null) return;

        List<DataGridColumn> cols = [.. g.Columns];
        // Duplicate headers map to their first column only, so later columns with the same header
        // get no saved width.
        Dictionary<string, DataGridColumn> byKey = cols.Select((c, i) => (c, k: ColumnKey(c, i)))
                                                       .GroupBy(x => x.k).ToDictionary(x => x.Key, x => x.First().c);

        // Star-sized widths and widths of 8 or less are not restored, leaving the column at its
        // declared width.
        foreach (ColumnState s in saved)
            if (byKey.TryGetValue(s.Key, out DataGridColumn? c) && !s.Star && s.Width > 8)
                c.Width = new DataGridLength(s.Width);

        // Saved order first, then any column the saved layout doesn't know,
        // in its current display order.
        List<DataGridColumn> order = [.. saved.Where(s => byKey.ContainsKey(s.Key)).OrderBy(s => s.Order).Select(s => byKey[s.Key])];
        // Columns that are not in the saved layout keep their relative order after the saved ones.
        order.AddRange(cols.Where(c => !order.Contains(c)).OrderBy(c => c.DisplayIndex));
        for (int i = 0; i < order.Count; i++)
            try { order[i].DisplayIndex = i; }
            catch (ArgumentOutOfRangeException) { }
    }

    private static void Save(DataGrid g)
    {
        string? key = KeyOf(g);
        // A grid with no columns is never saved, so it can never overwrite a layout stored under
        // the same key.
        if (key is null || g.Columns.Count == 0) return;
        EnsureFile();
        List<ColumnState> state = [.. g.Columns.Select((c, i)
            => new ColumnState(ColumnKey(c, i), c.DisplayIndex, c.ActualWidth, c.Width.IsStar))];

        lock (Gate)
        {
            // Several events end up here for one gesture; an unchanged layout isn't written again.
            if (_saved.TryGetValue(key, out var prev) && prev.SequenceEqual(state)) return;
            _saved[key] = state;
            // With no file chosen yet, the layout is kept only in memory.
            if (_file.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // The whole dictionary is written, so every grid's layout is rewritten on each
                // change. Write failures are ignored and the in-memory copy stays current.
                File.WriteAllText(_file, JsonSerializer.Serialize(_saved));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { }
        }
    }

    /// <summary>Switches to the current user's layout file whenever it differs from the one in use.</summary>
    private static void EnsureFile()
    {
        if (Person?.Invoke() is not { } person) return;
        var (data, user) = person;
        // Characters that are invalid in file names are removed, and an empty user name falls back
        // to "me".
        string safe = string.Concat((user.Length > 0 ? user : "me").Split(Path.GetInvalidFileNameChars()));
        string path = Path.Combine(data, "layouts", safe + ".json");
        if (path != _file) UseFile(path);
    }

    /// <summary>Supplies the data folder and the user name the layout file is kept under.
    /// Until it is set, layouts are only remembered for the session.</summary>
    public static Func<(string dir, string user)>? Person { get; set; }

    private static void UseFile(string path)
    {
        lock (Gate)
        {
            _file = path;
            try
            {
                // An unreadable or corrupt file starts an empty layout set, which the next save
                // overwrites.
                _saved = File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, List<ColumnState>>>(File.ReadAllText(_file)) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            { _saved = []; }
        }
    }

    /// <summary>
    /// A record, so SequenceEqual in Save compares values and an unchanged layout is not written.
    /// </summary>
    private sealed record ColumnState(string Key, int Order, double Width, bool Star);
}
