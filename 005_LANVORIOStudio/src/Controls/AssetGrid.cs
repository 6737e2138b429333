using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>The Add panel's grid of asset results.</summary>
public sealed partial class AssetGrid : UserControl
{
}
