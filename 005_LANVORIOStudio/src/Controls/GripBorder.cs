using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>The floating toolbar's grip: dragging it moves the toolbar.</summary>
public sealed partial class GripBorder : UserControl
{
}
