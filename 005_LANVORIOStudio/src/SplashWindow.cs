using Microsoft.UI.Xaml;

namespace LANVORIO.Studio;

/// <summary>The logo window shown while the main window starts, handing over to it once painted.</summary>
public sealed partial class SplashWindow : Window
{
}
