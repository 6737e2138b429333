using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

/// <summary>A thin grid the user drags to resize the panel beside it.</summary>
public sealed partial class SizerGrid : Grid
{
    /// <summary>Horizontal for a bar between two rows (dragged up and down), vertical for one between columns.</summary>
    public Orientation Orientation { get; set; } = Orientation.Vertical;

    /// <summary>The pointer's travel since the previous report, along the drag axis, in device-independent units.</summary>
    public event Action<double>? Dragged;

    /// <summary>The drag ended: the place to keep the new size.</summary>
    public event Action? DragCompleted;

    public SizerGrid()
    {
        // A transparent fill makes the whole bar hit-testable.
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        Loaded += (_, _) => ProtectedCursor = InputSystemCursor.Create(
            Orientation == Orientation.Vertical ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
        TrackDrag(this, (dx, dy) => Dragged?.Invoke(Orientation == Orientation.Vertical ? dx : dy), () => DragCompleted?.Invoke());
    }

    /// <summary>Follows a pointer drag on <paramref name="element"/>: the travel (x, y) since the previous report, then the end.</summary>
    internal static void TrackDrag(UIElement element, Action<double, double> dragged, Action completed)
    {
        Windows.Foundation.Point? from = null;
        element.PointerPressed += (_, e) =>
        {
            from = e.GetCurrentPoint(null).Position;
            element.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        element.PointerMoved += (_, e) =>
        {
            if (from is not { } start)
                return;
            var at = e.GetCurrentPoint(null).Position;
            from = at;
            dragged(at.X - start.X, at.Y - start.Y);
        };
        void End(PointerRoutedEventArgs e)
        {
            if (from is null)
                return;
            from = null;
            element.ReleasePointerCapture(e.Pointer);
            completed();
        }
        element.PointerReleased += (_, e) => End(e);
        element.PointerCaptureLost += (_, e) => End(e);
    }
}
