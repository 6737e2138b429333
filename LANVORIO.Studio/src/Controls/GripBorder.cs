using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>The floating toolbar's grip (its look is the content the toolbar gives it): dragging it moves the toolbar.</summary>
public sealed partial class GripBorder : UserControl
{
    /// <summary>The pointer's travel since the previous report (x, y), in device-independent units.</summary>
    public event Action<double, double>? Dragged;

    /// <summary>The drag ended: the place to keep the new position.</summary>
    public event Action? DragCompleted;

    public GripBorder()
    {
        Loaded += (_, _) => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);
        SizerGrid.TrackDrag(this, (dx, dy) => Dragged?.Invoke(dx, dy), () => DragCompleted?.Invoke());
    }
}
