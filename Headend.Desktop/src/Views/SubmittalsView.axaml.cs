using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

/// <summary>
/// The submittal outline is reorderable by drag. This stays on the view—reordering is
/// purely a pointer gesture, so it doesn't earn a place in the ViewModel.
/// Drag a row onto another to move it there.
/// </summary>
public partial class SubmittalsView : UserControl
{
    private OutlineRowVm? _dragFrom;
    private Avalonia.Point _dragStart;

    public SubmittalsView()
    {
        InitializeComponent();
        // Tunneling and bubbling on the list, so a press on any row's content, chip, or text finds us.
        OutlineList.AddHandler(InputElement.PointerPressedEvent, OnOutlinePressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        OutlineList.AddHandler(InputElement.PointerReleasedEvent, OnOutlineReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private OutlineRowVm? RowAt(PointerEventArgs e)
    {
        var visual = OutlineList.InputHitTest(e.GetPosition(OutlineList)) as Avalonia.Visual;
        // Walk up from the hit element to its ListBoxItem, since presses usually land on nested
        // content.
        var item = visual?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
        return item?.DataContext as OutlineRowVm;
    }

    private void OnOutlinePressed(object? sender, PointerPressedEventArgs e)
    {
        // Right and middle presses are ignored, keeping any previous origin untouched.
        if (!e.GetCurrentPoint(OutlineList).Properties.IsLeftButtonPressed) return;
        _dragFrom = RowAt(e);
        _dragStart = e.GetPosition(OutlineList);
    }

    private void OnOutlineReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clear the drag origin before any early return, so a later release without a fresh left
        // press can't reuse a stale row.
        var from = _dragFrom; _dragFrom = null;
        if (from is null || DataContext is not SubmittalsViewModel vm) return;
        var here = e.GetPosition(OutlineList);
        // Only vertical travel counts: a release within 6 pixels of the press row-wise is treated
        // as a click, so small horizontal wobble never reorders.
        if (System.Math.Abs(here.Y - _dragStart.Y) < 6) return;     // a click, not a drag
        var over = RowAt(e);
        // Releasing outside any row, or back on the pressed row, leaves the order unchanged.
        if (over is not null && !ReferenceEquals(over, from)) vm.MoveTo(from, over);
    }
}
