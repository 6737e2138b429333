using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

/// <summary>A thin grid the user drags to resize the panel beside it.</summary>
public sealed partial class SizerGrid : Grid
{
    private Windows.Foundation.Point? _from;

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
        PointerPressed += (_, e) =>
        {
            _from = e.GetCurrentPoint(null).Position;
            CapturePointer(e.Pointer);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (_from is not { } from)
                return;
            var at = e.GetCurrentPoint(null).Position;
            _from = at;
            Dragged?.Invoke(Orientation == Orientation.Vertical ? at.X - from.X : at.Y - from.Y);
        };
        PointerReleased += (_, e) => End(e);
        PointerCaptureLost += (_, e) => End(e);
    }

    private void End(PointerRoutedEventArgs e)
    {
        if (_from is null)
            return;
        _from = null;
        ReleasePointerCapture(e.Pointer);
        DragCompleted?.Invoke();
    }
}
