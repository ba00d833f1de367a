using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Data;
using Headend.UI.Controls;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The Plans tab: the drawing itself, the palette of things that can go on it,
/// the properties of whatever is selected, and the undo that everything shares.
///
/// One view model for the whole tab rather than one per pane: the canvas, the
/// palette and the properties are three views of the same selection, and keeping
/// that in sync across three view models is more machinery than the state is worth.
/// </summary>
public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
    public PlansViewModel(JobWorkspaceViewModel ws)
    {
        _ws = ws;
        foreach (var plan in ws.Design.Plans.OrderBy(p => p.SortOrder)) Plans.Add(plan);
        SelectedPlan = Plans.FirstOrDefault();

        // Locations change underneath the plans when a room moves or is removed,
        // so the list of destinations is rebuilt from the design rather than
        // remembered. Closets are excluded: a closet records where a cable is
        // measured *to*, which says nothing about a piece of core that goes in it.
        ws.LocationsChanged += () => LocationOptions = BuildLocations();
        LocationOptions = BuildLocations();

        // Not awaited, so the tab opens at once and the palette fills in once the symbols have
        // loaded.
        LoadLibraryAsync();   // the symbols don't need the design, so don't wait on it
    }

    /// <summary>The canvas this view model is wired to, once the view has created it.</summary>
    public PlanCanvas? Canvas { get; set; }

    // ---- the plan being edited -----------------------------------------------------------
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();

    private double _newPinScale = 1;
    private readonly CadEntity _newLook = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlan), nameof(HasUnderlay), nameof(HasCadBackground), nameof(Layers),
        nameof(IsDetailSheet), nameof(IsFloorPlan), nameof(PaperArea))]
    public partial Plan? SelectedPlan { get; set; }
    public bool HasPlan => SelectedPlan is not null;
    public bool HasUnderlay => SelectedPlan?.Underlay is not null;

    /// The layers of the selected plan.
    public List<PlanLayer> Layers => SelectedPlan?.Layers ?? new List<PlanLayer>();

    /// <summary>True until there is at least one plan to draw on.</summary>
    public bool IsEmpty => Plans.Count == 0;

    public ObservableCollection<Plan> Plans { get; } = new();

    /// <summary>The layer a new drawing will be put on.</summary>
    [ObservableProperty] public partial string ActiveLayer { get; set; } = "E-SEC-ANNO";

    // ---- status --------------------------------------------------------------------------
    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial string CursorText { get; set; } = "";
    [ObservableProperty] public partial string CommandText { get; set; } = "";

    /// <summary>The one tool the canvas's key presses and the toolbar's buttons both set.</summary>
    [ObservableProperty] public partial PlanTool CurrentTool { get; set; }

    [ObservableProperty] public partial List<PaletteItem> Palette { get; set; } = new();

    [ObservableProperty] public partial List<LocationOption> LocationOptions { get; set; } = new();

    [ObservableProperty] public partial string SelectionText { get; set; } = "";

    /// <summary>Whether the selection can be turned, which decides if the Rotate box shows at all.</summary>
    [ObservableProperty] public partial bool CanRotate { get; set; }

    public bool OrthoOn
    {
        get => Canvas?.OrthoOn ?? false;
        // Notifies even without a canvas, so a toggle bound before Attach still reads back its
        // default.
        set { if (Canvas is not null) Canvas.OrthoOn = value; OnPropertyChanged(); }
    }
    public bool SnapOn
    {
        // Snap defaults to on until a canvas exists to ask.
        get => Canvas?.SnapOn ?? true;
        set { if (Canvas is not null) Canvas.SnapOn = value; OnPropertyChanged(); }
    }

    public double UnderlayOpacity
    {
        get => SelectedPlan?.Underlay?.Opacity ?? 0.55;
        set
        {
            // With no background the value has nowhere to be stored; notifying anyway makes the
            // slider snap back to the default.
            if (SelectedPlan?.Underlay is { } u)
            {
                u.Opacity = value;
                Touch();
                Canvas?.InvalidateVisual();
            }
            OnPropertyChanged();
        }
    }

    public bool UnderlayVisible
    {
        get => SelectedPlan?.Underlay?.Visible ?? true;
        set
        {
            if (SelectedPlan?.Underlay is { } u)
            {
                u.Visible = value;
                Touch();
                Canvas?.InvalidateVisual();
            }
            OnPropertyChanged();
        }
    }

    // ---- where the plan is ---------------------------------------------------------------
    public LocationOption PlanLocation
    {
        get => LocationOptions.FirstOrDefault(o => o.Id == SelectedPlan?.LocationId) ?? LocationOption.None;
        set
        {
            if (SelectedPlan is null || value is null) return;
            // Selecting the location the plan already has is ignored, so it doesn't mark the job
            // changed or rebuild the palette.
            if (value.Id == SelectedPlan.LocationId) return;
            SelectedPlan.LocationId = value.Id;
            Touch();
            RefreshPalette();          // what's placeable here has changed
            OnPropertyChanged();
        }
    }

    public void ApplyUpdate(JobUpdate u)
    {
        if (u.Types.Contains("plan"))
        {
            // Rows are matched to the design's plans in sort order, so plans added, removed or
            // reordered elsewhere show up here without rebuilding the list.
            RowSync.Sync<Plan, Plan>(Plans, _ws.Design.Plans.OrderBy(p => p.SortOrder).ToList(), p => p, p => p);
            OnPropertyChanged(nameof(IsEmpty));
            RefreshChoices();
            // If the selected plan was deleted elsewhere, selection falls back to the first plan,
            // or to null when none are left. Returning early leaves the rest of the refresh to the
            // SelectedPlan change.
            if (SelectedPlan is not null && !Plans.Contains(SelectedPlan))
            {
                SelectedPlan = Plans.FirstOrDefault();
                return;
            }
        }

        if (SelectedPlan is { } plan && u.Changed.Contains(plan.Id))
        {
            // Undo entries describe the plan as it was before the outside change, so they are
            // dropped rather than replayed over it.
            _undo.Clear();
            _redo.Clear();
            if (Canvas is not null)
            {
                // Selected ids whose entities were removed elsewhere are pruned, so the canvas
                // never holds a selection pointing at nothing.
                var ids = plan.Entities.Select(e => e.Id).ToHashSet();
                Canvas.Selected.RemoveWhere(id => !ids.Contains(id));
            }
            // The background is reloaded only when its file key differs from the one last loaded,
            // so an opacity or visibility change doesn't reread the file.
            if (plan.Underlay?.FileKey != _underlayKey) LoadUnderlay();
            RefreshSheetDetails();
            OnPropertyChanged(nameof(Layers));
            OnPropertyChanged(nameof(UnderlayOpacity));
            OnPropertyChanged(nameof(UnderlayVisible));
            OnPropertyChanged(nameof(PlanLocation));
            OnPropertyChanged(nameof(PlanScale));
            RefreshLook();
        }

        // Any of these kinds of change can alter what is placeable or where it is placed, and the
        // palette shows both.
        if (u.Types.Overlaps(["placement", "device", "door", "location"]))
            RefreshPalette();
        if (u.Types.Contains("location"))
            LocationOptions = BuildLocations();
        // Redrawn on every update, even one that touched nothing shown, because checking would
        // cost more than painting.
        Canvas?.InvalidateVisual();
    }

    private List<LocationOption> BuildLocations()
    {
        // None comes first so a plan can be left without a location.
        var options = new List<LocationOption> { LocationOption.None };
        // Sorted by full path, so rooms group under their building and floor.
        options.AddRange(_ws.Design.Locations
            .Where(l => !l.IsCloset)
            .OrderBy(l => _ws.Design.PathOf(l.Id))
            .Select(l => new LocationOption(l.Id, _ws.Design.PathOf(l.Id))));
        return options;
    }

    // ---- wiring --------------------------------------------------------------------------
    public void Attach(PlanCanvas canvas)
    {
        Canvas = canvas;
        canvas.Host = this;
        canvas.ActiveLayer = ActiveLayer;
        LoadUnderlay();
        canvas.ResetView();
    }

    private void LoadUnderlay()
    {
        if (Canvas is null) return;
        // Both backgrounds are cleared first, so a plan with none, a missing file or a failed read
        // never shows the previous plan's background.
        Canvas.Underlay = null;
        Canvas.Drawing = null;
        // Recorded before loading, even when the load fails, so ApplyUpdate doesn't retry the same
        // failing file on every update.
        _underlayKey = SelectedPlan?.Underlay?.FileKey;

        // A null or empty file key means the plan has no background to load.
        if (SelectedPlan?.Underlay is { FileKey: { Length: > 0 } key } underlay)
        {
            var path = _ws.Services.Files.PathFor(key);
            if (!File.Exists(path))
            {
                StatusText = "The background file is missing from Headend's storage.";
            }
            else if (underlay.IsCad)
            {
                // A null drawing means the file couldn't be read; that is reported in the status
                // line instead of thrown.
                Canvas.Drawing = CadBackground.LoadFile(path);
                if (Canvas.Drawing is null) StatusText = "The AutoCAD background couldn't be read. Import the drawing again.";
            }
            else
            {
                // A bad picture file is caught here so one corrupt background doesn't stop the tab
                // from opening.
                try { Canvas.Underlay = new Bitmap(path); }
                catch (Exception) { StatusText = "The background picture couldn't be read. Import it again."; }
            }
        }
        Canvas.InvalidateVisual();
    }
    public void RefreshPalette()
    {
        if (SelectedPlan is null) { Palette = new(); return; }

        var (doors, devices) = _ws.Design.PlaceableFor(SelectedPlan);
        var items = new List<PaletteItem>();

        foreach (var d in doors)
            items.Add(new(d.Id, true, $"Door {d.Tag}", d.Description, PlacedText(d.Id), false));
        foreach (var dev in devices)
            items.Add(new(dev.Id, false, (dev.Type.ShortLabel + " " + dev.Tag).Trim(), dev.Description,
                PlacedText(dev.Id), false));

        // Closets, on a floor plan: cable lengths are measured to the closet each
        // cable terminates at, and that relationship is fixed once a cable exists
        // (changing it would change a measured length), so it's drawn on the plan
        // rather than left for someone to remember happened somewhere else.
        //
        // A plan that belongs to an area only lists the closets within that area;
        // a plan without one lists them all.
        if (!SelectedPlan.IsDetailSheet)
        {
            // When the plan's location is found, the set holds it and everything under it, so a
            // closet in the area or any room below it is listed. When it isn't found, the set
            // stays null and every closet is listed.
            var inArea = _ws.Design.FindLocation(SelectedPlan.LocationId) is { } area
                ? _ws.Design.Descendants(area).Append(area).Select(l => l.Id).ToHashSet()
                : null;
            foreach (var c in _ws.Design.Closets.Where(c => inArea is null || inArea.Contains(c.Id)))
                items.Add(new(c.Id, false, "Closet " + c.Label, "Cable lengths are measured to it",
                    ClosetPlacedText(c.Id), true));
        }

        // Unplaced items sort first, since those are the ones still to be put down. OrderBy keeps
        // the earlier order within each group, so doors stay ahead of devices.
        Palette = items.OrderBy(i => i.IsPlaced).ToList();
    }

    private string PlacedText(Guid id)
    {
        // An item has at most one placement; it reads "on this plan" or names the plan it is on.
        var p = _ws.Design.PlacementOf(id);
        if (p is null) return "";
        if (p.PlanId != SelectedPlan?.Id)
            return "on " + (_ws.Design.Plans.FirstOrDefault(x => x.Id == p.PlanId)?.Name ?? "another plan");
        return "on this plan";
    }

    private string ClosetPlacedText(Guid closetId)
    {
        // A closet is drawn on the plans it's near, not recorded in one place, so
        // this is found by looking for where something on a plan records it.
        var plan = _ws.Design.Plans.FirstOrDefault(p =>
            p.Entities.Any(e => e.LocationId == closetId));
        if (plan is null) return "";
        return plan.Id == SelectedPlan?.Id ? "on this plan" : "on " + plan.Name;
    }

    [RelayCommand]
    private void StartPlace(PaletteItem? item)
    {
        if (item is null || SelectedPlan is null) return;
        // Kept until the canvas click that finishes placing reads it back through the host.
        _placing = (item.Id, item.IsDoor);
        _placingCloset = item.IsCloset;
        CurrentTool = PlanTool.Place;
        // The canvas's tool is set directly as well, since it may act on a click before any
        // binding has passed CurrentTool along.
        if (Canvas is { } c) c.Tool = PlanTool.Place;
        StatusText = "Click on the plan to place " + item.Title + ". Esc to stop.";
    }
}
