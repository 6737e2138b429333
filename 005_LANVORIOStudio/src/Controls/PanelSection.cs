using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>A collapsible sidebar section: a header with its actions over its children; the collapsed state is kept in the settings.</summary>
public sealed partial class PanelSection : UserControl
{
}
