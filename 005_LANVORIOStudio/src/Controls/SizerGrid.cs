using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>A thin grid the user drags to resize the panel beside it.</summary>
public sealed partial class SizerGrid : Grid
{
}
