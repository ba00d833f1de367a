using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

/// <summary>
/// The location tree is reordered by dragging, wired by hand on the pointer
/// events of the tree.
///
/// Drop onto the <b>upper or lower quarter</b> of a building or floor row and it
/// becomes a sibling — above or below. Drop onto the <b>middle</b> of such a row
/// and it goes <b>inside</b> it. Any other row splits into halves, above / below.
///
/// A bar at the bottom of the tree, shown while dragging, takes a drop that
/// takes a location entirely back out to the top level.
///
/// The drag starts on the <b>move</b>: press, and once the pointer has moved
/// far enough with the button still down, the drag is on.
///
/// Holding the pointer near the tree's top or bottom edge scrolls the list. While
/// dragging, the items get extra room at the bottom so the last rows can be
/// scrolled clear of the bar.
///
/// The hit test uses a row's own header band, not the whole item, which also
/// holds the item's expanded children.
/// </summary>
public partial class LocationsView : UserControl
{
    private const double EdgeZone = 40;
    private const double MaxScrollStep = 24;

    // ---- dragging by hand -----------------------------------------------

    private LocationNode? _dragging;
    private Point _pressedAt;
    private Point _lastPos;
    private bool _moved;
    private readonly DispatcherTimer _scrollTimer;
    private Avalonia.Controls.Presenters.ItemsPresenter? _presenter;
    private Thickness _presenterMargin;

    public LocationsView()
    {
        InitializeComponent();

        // Tunneling and with handled events too, so the gesture is watched from
        // the tree even though the rows and headers handle the pointer themselves.
        Tree.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, true);
        Tree.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        Tree.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
        // Only capture lost by the tree itself counts; loss bubbling up from inner controls is
        // ignored.
        Tree.AddHandler(InputElement.PointerCaptureLostEvent, (_, e) =>
        {
            // Losing the gesture is a cancel, ALWAYS — not only while a drag is
            // running, or a press that never became a drag would leave its node
            // behind for the next gesture.
            if (e.Source == Tree) Stop();
        }, RoutingStrategies.Bubble, true);

        // One tick every 30 ms gives up to about 800 px of scroll per second at 24 px a step.
        _scrollTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(30) };
        _scrollTimer.Tick += (_, _) => AutoScroll();
    }

    private LocationsViewModel? Vm => DataContext as LocationsViewModel;

    /// <summary>The row under a point, wherever in it the point is — anything
    /// hit inside a row finds the row itself.</summary>
    private TreeViewItem? ItemAt(Point pos)
    {
        var under = Tree.InputHitTest(pos) as Visual;
        return under as TreeViewItem ?? under?.FindAncestorOfType<TreeViewItem>();
    }

    private LocationNode? NodeAt(Point pos) => ItemAt(pos)?.DataContext as LocationNode;

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press arms a drag, so a right press leaves the previous state in place.
        if (!e.GetCurrentPoint(Tree).Properties.IsLeftButtonPressed) return;
        _pressedAt = e.GetPosition(Tree);
        _dragging = NodeAt(_pressedAt);
        _moved = false;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging is null || Vm is null) return;

        var pos = e.GetPosition(Tree);
        if (!_moved)
        {
            // The drag starts only after the pointer has moved 24 px by Manhattan distance (|dx| +
            // |dy|), reusing MaxScrollStep as the slop. Small jitters on a click never begin a
            // move.
            if (System.Math.Abs(pos.X - _pressedAt.X) + System.Math.Abs(pos.Y - _pressedAt.Y)
                < MaxScrollStep) return;

            // Gone past the slop WITHOUT the button — a stray drag state left
            // over from an earlier gesture that lost its release. Refuse to
            // start a move out of a button that isn't down.
            if (!e.GetCurrentPoint(Tree).Properties.IsLeftButtonPressed)
            {
                Stop();
                return;
            }

            _moved = true;
            Vm.IsDragging = true;
            // Capture keeps move and release events coming to the tree even when the pointer
            // leaves it, for example over the bar.
            e.Pointer.Capture(Tree);
            Tree.Cursor = new Cursor(StandardCursorType.DragMove);
            RoomUnderBar(true);
            _scrollTimer.Start();
        }

        _lastPos = pos;
        ShowDrop(pos);
    }

    /// <summary>Is the pointer (a Tree-local position) over the top-level bar?</summary>
    private bool OverTopDrop(Point treePos)
    {
        if (TopDrop.IsVisible &&
            Tree.TranslatePoint(treePos, TopDrop) is { } p &&
            new Rect(TopDrop.Bounds.Size).Contains(p))
            return true;
        return false;
    }

    /// <summary>
    /// The row under a point (a Tree-local position), which part of it it's in,
    /// and that row's header band — its own header, not the item, which also
    /// holds the item's expanded children. Outside the band there is no row.
    /// </summary>
    private (TreeViewItem? item, LocationNode? node, DropSpot spot, double top, double height) Hover(Point pos)
    {
        var item = ItemAt(pos);
        if (item?.DataContext is not LocationNode node) return (null, null, DropSpot.Into, 0, 0);

        var (top, height) = HeaderBand(item);
        // Points below the header band fall inside the expanded children area and must not target
        // this row.
        if (pos.Y < top || pos.Y > top + height) return (null, null, DropSpot.Into, 0, 0);

        // A row that can take children splits into quarters (above / inside /
        // below); any other row into halves (above / below).
        var fraction = height > 0 ? (pos.Y - top) / height : 0.5;
        var spot = LocationsViewModel.CanDropOn(node)
            ? fraction < 0.25 ? DropSpot.Above : fraction > 0.75 ? DropSpot.Below : DropSpot.Into
            : fraction < 0.5 ? DropSpot.Above : DropSpot.Below;
        return (item, node, spot, top, height);
    }

    /// <summary>A row's header <b>in the tree</b> — its own box, not the item's.</summary>
    private (double top, double height) HeaderBand(TreeViewItem item)
    {
        var headerTop = item.TranslatePoint(default, Tree)?.Y ?? 0;
        var height = item.Bounds.Height;

        // While a branch is open its children sit INSIDE the item, under the
        // header — so the item's own bounds run over its children too. The
        // first child container's offset in the item is the header's height.
        if (item.IsExpanded && item.ItemCount > 0 &&
            item.ContainerFromIndex(0) is { } child &&
            child.TranslatePoint(default, item) is { } off &&
            off.Y > 0)
            height = off.Y;

        return (headerTop, height);
    }

    private void ShowDrop(Point pos)
    {
        if (_dragging is null || Vm is null) return;
        DropLine.IsVisible = DropBox.IsVisible = false;

        // The top-level bar is its own target.
        if (OverTopDrop(pos))
        {
            Vm.DragOverTop(_dragging);
            return;
        }

        var (item, node, spot, top, height) = Hover(pos);
        Vm.DragOver(_dragging, node, spot);
        // Hovers that the view model rejects show no indicator at all.
        if (item is null || Vm.DropPlace(_dragging, node, spot) is not { } place) return;

        // The line or box sits against the row's header band. Its left is the
        // row content's own, measured rather than guessed from the indent; its
        // width stops short of the overlay's right edge.
        var pt = Tree.TranslatePoint(default, DropOverlay) ?? default;
        var rowContent = item.GetVisualDescendants().OfType<StackPanel>()
            .FirstOrDefault(s => s.Classes.Contains("locrow")
                && s.FindAncestorOfType<TreeViewItem>() == item);
        // Sits 6 px left of the row content so the box frames it; the overlay's own origin is the
        // fallback.
        var left = (rowContent?.TranslatePoint(default, DropOverlay)?.X ?? pt.X) - 6;
        // Kept at least 20 px wide so a narrow overlay still shows something.
        var width = System.Math.Max(20, DropOverlay.Bounds.Width - left - 6);
        if (spot == DropSpot.Into)
        {
            Canvas.SetLeft(DropBox, left);
            Canvas.SetTop(DropBox, pt.Y + top);
            DropBox.Width = width;
            DropBox.Height = height;
            DropBox.IsVisible = true;
        }
        else
        {
            // DropPlace reports the hovered node itself as the parent, so a Below drop here
            // becomes that node's first child rather than its sibling.
            if (spot == DropSpot.Below && place.Parent == node!.Location.Id)
            {
                // Its own first child — indent the line so it reads as the
                // child's level, not the parent's.
                left += 16;
                width -= 16;
            }
            Canvas.SetLeft(DropLine, left);
            // The line is centred on the band's top or bottom edge, with 1.5 being half its 3 px
            // height.
            Canvas.SetTop(DropLine, pt.Y + (spot == DropSpot.Above ? top : top + height) - 1.5);
            DropLine.Width = System.Math.Max(20, width);
            DropLine.IsVisible = true;
        }
    }

    /// <summary>
    /// Holding the pointer near the top or bottom edge of the tree scrolls it,
    /// faster the closer it is to the edge.
    ///
    /// While the bar is showing, the bottom edge is the <b>top of the bar</b>,
    /// not the tree's own bottom edge, and over the bar nothing scrolls.
    /// </summary>
    private void AutoScroll()
    {
        if (!_moved || Tree.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is not { } scroll) return;
        var y = _lastPos.Y;
        var until = Tree.Bounds.Height;
        // The bar covers the tree's bottom, so the scroll zone ends at the bar's top. Over the bar
        // nothing scrolls.
        if (TopDrop.IsVisible && TopDrop.TranslatePoint(default, Tree) is { } barTop)
        {
            if (OverTopDrop(_lastPos)) return;
            // Only when the pointer is above the bar; otherwise the tree's full height stays the
            // limit.
            if (y < barTop.Y) until = barTop.Y;
        }

        double step = 0;
        if (y < EdgeZone)
            step = -MaxScrollStep * System.Math.Min(1, (EdgeZone - y) / EdgeZone);
        else if (y > until - EdgeZone)
            step = MaxScrollStep * System.Math.Min(1, (y - (until - EdgeZone)) / EdgeZone);
        // A step under 1 px at the zone's inner edge is skipped.
        if (System.Math.Abs(step) < 1) return;

        // If the content fits the viewport, max is 0 and nothing scrolls.
        var max = System.Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        var offset = System.Math.Clamp(scroll.Offset.Y + step, 0, max);
        // At either end the clamp leaves the offset unchanged, so skip the re-layout.
        if (System.Math.Abs(offset - scroll.Offset.Y) < 0.5) return;

        scroll.Offset = new Vector(scroll.Offset.X, offset);
        Tree.UpdateLayout();     // the drop line moves with what it's over
        ShowDrop(_lastPos);
    }

    /// <summary>
    /// The bar covers the bottom of the tree while something is dragged, so the
    /// items get extra room at the bottom for that time; the last rows can then
    /// be scrolled up clear of the bar. Off again restores the margin.
    /// </summary>
    private void RoomUnderBar(bool on)
    {
        // Looked up once and cached; if the presenter is not there yet, nothing is padded or
        // restored.
        _presenter ??= Tree.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.ItemsPresenter>().FirstOrDefault();
        if (_presenter is null) return;
        if (on)
        {
            // The margin is saved on every start and put back by Stop only when a drag actually
            // began. A start without a later Stop would save the padded margin as the base.
            _presenterMargin = _presenter.Margin;
            _presenter.Margin = _presenterMargin + new Thickness(0, 0, 0, 64);
        }
        else
        {
            _presenter.Margin = _presenterMargin;
        }
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Read the drag state before Stop clears it; everything below works on these copies.
        var dragged = _dragging;
        var moved = _moved;
        var pos = e.GetPosition(Tree);
        var dropTop = moved && OverTopDrop(pos);
        // Hit-test before the capture is released and Stop hides the indicators, so the drop lands
        // where it was last shown. With no real drag, a placeholder with no node stands in.
        var (_, over, spot, _, _) = moved ? Hover(pos) : (null, null, DropSpot.Above, 0, 0);
        e.Pointer.Capture(null);
        Stop();

        if (dragged is null || !moved || Vm is null) return;

        if (dropTop)
        {
            // A null parent sends the location to the top level.
            Vm.MoveInto(dragged, null);
            e.Handled = true;
            return;
        }

        // Released where nothing takes the drop: clear the drag hint.
        if (over is null || Vm.DropPlace(dragged, over, spot) is null)
        {
            // The move is dropped here without touching the data.
            Vm.DragText = "";
            return;
        }

        Vm.Drop(dragged, over, spot);
        e.Handled = true;
    }

    private void Stop()
    {
        var moved = _moved;
        _dragging = null;
        _moved = false;
        _scrollTimer.Stop();
        DropLine.IsVisible = DropBox.IsVisible = false;
        // Restore only when RoomUnderBar(true) ran, so the saved margin is valid.
        if (moved) RoomUnderBar(false);
        if (Vm is not null) Vm.IsDragging = false;
        Tree.Cursor = Cursor.Default;
    }
}
