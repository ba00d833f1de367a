/*
 * Snapshots scroll-viewer offsets when the bound view model raises UpdateStarting and restores
 * them on UpdateDone. The restore is posted to the UI dispatcher twice, at falling priorities.
 * Subscriptions follow the DataContext.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Headend.Desktop.Views;

public partial class JobWorkspaceView : UserControl
{
    // Keeps the scroll positions of visible scroll viewers across a view-model
    // update, which would otherwise reset them.
    private ViewModels.JobWorkspaceViewModel? _vm;

    /// <summary>
    /// Each entry pairs a viewer with its offset at snapshot time; Keep replaces the list and
    /// PutBack empties it.
    /// </summary>
    private System.Collections.Generic.List<(ScrollViewer v, Avalonia.Vector o)> _kept = new();

    private void Keep()
    {
        // Viewers still at offset zero are skipped because they have nothing to restore.
        _kept = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(
                System.Linq.Enumerable.OfType<ScrollViewer>(this.GetVisualDescendants()),
                v => v.IsEffectivelyVisible && v.Offset != default),
            v => (v, v.Offset)));
    }

    private void PutBack()
    {
        // The saved offset is clamped to what can currently be scrolled.
        var kept = _kept;
        // Clearing before posting lets a later update start a fresh snapshot while the posted
        // callbacks keep the captured list.
        _kept = new();
        if (kept.Count == 0) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var (v, o) in kept)
                if (v.IsEffectivelyVisible && v.Offset != o)
                {
                    // With extent height 600 and viewport 200, max Y is 400, so a saved Y of 500
                    // restores as 400.
                    var max = new Avalonia.Vector(
                        System.Math.Max(0, v.Extent.Width - v.Viewport.Width),
                        System.Math.Max(0, v.Extent.Height - v.Viewport.Height));
                    v.Offset = new Avalonia.Vector(System.Math.Min(o.X, max.X), System.Math.Min(o.Y, max.Y));
                }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
        // a second pass once layout has settled
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { foreach (var (v, o) in kept)
            if (v.IsEffectivelyVisible && v.Offset != o)
            {
                // This pass helps viewers whose extent grew after the Loaded-priority pass ran.
                var max = new Avalonia.Vector(System.Math.Max(0, v.Extent.Width - v.Viewport.Width), System.Math.Max(0, v.Extent.Height - v.Viewport.Height));
                v.Offset = new Avalonia.Vector(System.Math.Min(o.X, max.X), System.Math.Min(o.Y, max.Y));
            } }, Avalonia.Threading.DispatcherPriority.Background);
    }
    public JobWorkspaceView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhooking the previous view model stops its updates from driving this view's
            // snapshot.
            if (_vm != null) { _vm.UpdateStarting -= Keep; _vm.UpdateDone -= PutBack; }
            _vm = DataContext as ViewModels.JobWorkspaceViewModel;
            if (_vm != null) { _vm.UpdateStarting += Keep; _vm.UpdateDone += PutBack; }
        };
    }
}
