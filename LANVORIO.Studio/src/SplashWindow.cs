using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace LANVORIO.Studio;

/// <summary>The logo window shown while the main window starts, handing over to it once painted.</summary>
public sealed partial class SplashWindow : Window
{
    private readonly Grid _root;
    private bool _painted;
    private bool _closed;

    /// <summary>Raised once, after the splash's first frame is on screen: the moment to build the main window.</summary>
    public event Action? Painted;

    public SplashWindow()
    {
        Title = "LANVORIO Studio";
        Brand.SetIcon(this);
        var logo = new Image { Width = 320, Height = 120, Stretch = Stretch.Uniform };
        logo.ImageOpened += (_, _) => App.SplashLogos = true;
        logo.ImageFailed += (_, _) => App.SplashLogos = false;
        logo.Source = new BitmapImage(new Uri(Brand.LogoUri));
        _root = new Grid
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 19, 26)),
            RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } },
            Padding = new Thickness(24),
        };
        _root.Children.Add(logo);
        var build = new TextBlock
        {
            Text = Loc.T("Starting…") + "  " + Brand.BuildLabel,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 168, 184)),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetRow(build, 1);
        _root.Children.Add(build);
        Content = _root;

        // A borderless, fixed-size card in the middle of the screen.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, false);
            presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
        }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(560, 320));
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Move(new Windows.Graphics.PointInt32(area.X + (area.Width - 560) / 2, area.Y + (area.Height - 320) / 2));

        Activated += (_, _) => { if (App.SplashState == "none") App.SplashState = "shown"; };
        Closed += (_, _) => { _closed = true; App.SplashState = "closed"; };
        _root.Loaded += (_, _) => AfterNextFrame(OnPainted);
    }

    /// <summary>Shows the splash past the desktop's right edge, without focus (background runs and previews).</summary>
    public void ShowOffscreen()
    {
        App.SplashState = "offscreen";
        App.ShowQuietly(this);
    }

    /// <summary>Stays up until <paramref name="window"/> has drawn its first frame (or closed), then closes.</summary>
    public void Follow(Window window)
    {
        App.SplashState = "following";
        window.Closed += (_, _) => Close();
        if (window.Content is not FrameworkElement root)
        {
            Close();
            return;
        }
        if (root.IsLoaded) AfterNextFrame(Close);
        else root.Loaded += (_, _) => AfterNextFrame(Close);
    }

    /// <summary>Closes once; the main window's and the bridge's calls may both arrive.</summary>
    public new void Close()
    {
        if (_closed)
            return;
        _closed = true;
        base.Close();
    }

    private void OnPainted()
    {
        if (_painted)
            return;
        _painted = true;
        if (App.SplashState is "none" or "shown" or "offscreen") App.SplashState = "painted";
        Painted?.Invoke();
    }

    /// <summary>Runs <paramref name="then"/> on the UI thread once the compositor has rendered the next frame.</summary>
    private static void AfterNextFrame(Action then)
    {
        EventHandler<object>? rendered = null;
        rendered = (_, _) =>
        {
            CompositionTarget.Rendering -= rendered;
            // Leaves the rendering callback before running code that builds or closes windows.
            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() => then());
        };
        CompositionTarget.Rendering += rendered;
    }
}
