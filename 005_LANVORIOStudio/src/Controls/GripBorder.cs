using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

/// <summary>The floating toolbar's grip: dragging it moves the toolbar.</summary>
public sealed partial class GripBorder : UserControl
{
    private Windows.Foundation.Point? _from;

    /// <summary>The pointer's travel since the previous report (x, y), in device-independent units.</summary>
    public event Action<double, double>? Dragged;

    /// <summary>The drag ended: the place to keep the new position.</summary>
    public event Action? DragCompleted;

    public GripBorder()
    {
        Content = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Padding = new Thickness(4),
            Child = new FontIcon { Glyph = "\uE76F", FontSize = 12, Opacity = 0.6 },
        };
        Loaded += (_, _) => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);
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
            Dragged?.Invoke(at.X - from.X, at.Y - from.Y);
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
