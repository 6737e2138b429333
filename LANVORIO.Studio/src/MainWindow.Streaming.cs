using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// What loads and how it looks: the streaming area (following the camera, keeping what
// is loaded, holding an area) and its resume card, the background cache pre-warm (the session's
// PreflightWorker starts this exe's --cache-worker), the view distance, the draw distance, and the
// textured materials with their range and texture quality. The same session and renderer calls as
// the bridge's loading, preflight, overlays and materials ops.
public sealed partial class MainWindow
{
    /// <summary>The texture sizes the quality box offers, in texels.</summary>
    private static readonly int[] TextureSizes = [256, 512, 1024, 2048, 4096];

    /// <summary>The Loading submenu of the View menu: the hold modes, then the cache pre-warm.</summary>
    private MenuFlyoutSubItem BuildLoadingMenu()
    {
        var loading = Wire(734, new MenuFlyoutSubItem { Text = Loc.T("Loading"), Icon = Parts.Icon("\uE896") });
        loading.Items.Add(Wire(737, new RadioMenuFlyoutItem { Text = Loc.T("Follow the camera"), GroupName = "Loading", Tag = LoadingHold.Follow, IsChecked = true }));
        loading.Items.Add(Wire(738, new RadioMenuFlyoutItem { Text = Loc.T("Keep what is loaded, load nothing more"), GroupName = "Loading", Tag = LoadingHold.Keep }));
        loading.Items.Add(new MenuFlyoutSeparator());
        foreach (var (id, radius) in new[] { (739, 150f), (740, 300f), (741, 600f), (742, 1000f) })
            loading.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = Loc.F("Load {0:0} m around the camera only", radius), GroupName = "Loading", Tag = radius }));
        loading.Items.Add(Wire(743, new RadioMenuFlyoutItem { Text = Loc.T("Load another distance around the camera only…"), GroupName = "Loading" }));
        loading.Items.Add(new MenuFlyoutSeparator());
        loading.Items.Add(Wire(735, new ToggleMenuFlyoutItem { Text = Loc.T("Prepare the cache in the background"), IsChecked = Settings.Preflight }));
        loading.Items.Add(Wire(736, new MenuFlyoutItem { Text = Loc.T("Prepare the whole city now") }));
        return loading;
    }

    private MenuFlyoutSubItem BuildDrawDistanceMenu()
    {
        var draw = new MenuFlyoutSubItem { Text = Loc.T("Draw distance"), Icon = Parts.Icon("\uE7B3") };
        foreach (var (id, metres) in new[] { (744, 0f), (745, 100f), (746, 200f), (747, 400f), (748, 800f) })
            draw.Items.Add(Wire(id, new RadioMenuFlyoutItem
            {
                Text = metres == 0 ? Loc.T("Everything loaded") : Loc.F("{0:0} m", metres),
                GroupName = "DrawDistance", Tag = metres,
            }));
        draw.Items.Add(Wire(749, new RadioMenuFlyoutItem { Text = Loc.T("Other…"), GroupName = "DrawDistance" }));
        ShowDrawDistance(Settings.DrawDistance);
        return draw;
    }

    /// <summary>The toolbar's materials button and its flyout: textures on or off, their range and quality.</summary>
    private DropDownButton BuildMaterialsButton()
    {
        var range = Wire(667, ToolSlider(20, 500, 10));
        range.Value = Settings.MaterialRange;
        var quality = Wire(666, new ComboBox { Header = Loc.T("Texture quality"), HorizontalAlignment = HorizontalAlignment.Stretch });
        foreach (int size in TextureSizes)
            quality.Items.Add(new ComboBoxItem { Content = Loc.F("{0} px", size), Tag = size });
        quality.SelectedIndex = Array.IndexOf(TextureSizes, Settings.TextureLimit);
        var flyout = Wire(663, new Flyout
        {
            Content = new StackPanel
            {
                Width = 280,
                Spacing = 8,
                Children =
                {
                    Wire(664, new ToggleSwitch { Header = Loc.T("Textured materials"), IsOn = Settings.MaterialRange > 0 }),
                    ToolSliderRow(Loc.T("Range"), range, Wire(668, new TextBlock())),
                    quality,
                    Wire(665, Parts.Hint("")),
                },
            },
        });
        var button = Wire(659, new DropDownButton
        {
            Style = Parts.Resource<Style>("SubtleButtonStyle"),
            Content = Parts.Row(Parts.Icon("\uE790"), Wire(662, new TextBlock())),
            Flyout = flyout,
        });
        ToolTipService.SetToolTip(button, Loc.T("The game's textures: how far they load and how sharp"));
        return button;
    }

    // ── the streaming area ──

    private async void OnLoadingMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s || sender is not RadioMenuFlyoutItem item)
            return;
        switch (item.Tag)
        {
            case LoadingHold.Follow: s.FollowCamera(); break;
            case LoadingHold.Keep: s.KeepLoaded(); break;
            case float radius: s.HoldArea(radius); break;
            default:
                if (await AskNumberAsync("Load around the camera only", "Metres around the camera", s.Settings.HoldRadius) is { } other)
                    s.HoldArea(other);
                break;
        }
        // A hold that could not start leaves the radio items on what is in force.
        ShowLoading(s);
    }

    /// <summary>The hold card's button: loading follows the camera again.</summary>
    private void OnResumeLoading(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        s.FollowCamera();
        ShowLoading(s);
    }

    /// <summary>The Loading menu's radio items and the hold card, from the session's hold.</summary>
    private void ShowLoading(StudioSession s)
    {
        LoadingFollow.IsChecked = s.Hold == LoadingHold.Follow;
        LoadingKeep.IsChecked = s.Hold == LoadingHold.Keep;
        bool listed = false;
        foreach (var item in new[] { LoadingArea150, LoadingArea300, LoadingArea600, LoadingArea1000 })
        {
            item.IsChecked = s.Hold == LoadingHold.Area && (float)item.Tag == s.HoldRadius;
            listed |= item.IsChecked;
        }
        LoadingAreaOther.IsChecked = s.Hold == LoadingHold.Area && !listed;

        HoldCard.Visibility = Parts.Shown(s.Hold != LoadingHold.Follow);
        if (s.Hold == LoadingHold.Follow)
            return;
        HoldIcon.Glyph = s.HoldOutside ? "\uE7BA" : "\uE72E";
        string text = s.Hold == LoadingHold.Keep
            ? Loc.F("Loading is frozen on the {0:N0} sectors loaded here.", s.HeldSectors)
            : Loc.F("Loading holds {0:0} m around where the camera was ({1:N0} sectors).", s.HoldRadius, s.HeldSectors);
        if (s.HoldLoading) text += " " + Loc.T("Still loading…");
        if (s.HoldLeftOut > 0) text += " " + Loc.F("{0:N0} sectors left out for memory.", s.HoldLeftOut);
        if (s.HoldOutside) text += " " + Loc.T("The camera has left it.");
        HoldText.Text = text;
    }

    // ── the cache pre-warm ──

    /// <summary>On, the session keeps a cache worker warming the blocks around the camera; off stops a running one.</summary>
    private void OnPreflightMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        Settings.Preflight = PreflightMenu.IsChecked;
        Settings.Save();
        if (!Settings.Preflight)
            s.Preflight.Stop();
        s.Status = Settings.Preflight
            ? Loc.T("The cache is prepared in the background around the camera while nothing else loads.")
            : Loc.T("The cache is no longer prepared in the background.");
    }

    /// <summary>The pre-warm's menu item tells how far the cache worker is, or why it stopped.</summary>
    private static string PreflightText(PreflightWorker worker) =>
        worker.Running ? Loc.F("Prepare the cache in the background ({0}: {1:N0} of {2:N0} blocks)", worker.Phase, worker.SectorsDone, worker.SectorsTotal)
        : worker.Error is { } error ? Loc.F("Prepare the cache in the background (stopped: {0})", error)
        : Loc.T("Prepare the cache in the background");

    private void OnPrepareCity(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        if (s.Index is null)
        {
            s.Status = Loc.T("Open the game first: the cache is made from its archives.");
            return;
        }
        s.PrepareWholeCity();
    }

    // ── view and draw distance ──

    private void OnDistanceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewRefreshing || Controller?.Session is not { } s || DistanceBox.SelectedItem is not ComboBoxItem { Tag: ViewDistance distance })
            return;
        s.SetViewDistance(distance);
    }

    private async void OnDrawDistanceMenu(object sender, RoutedEventArgs e)
    {
        if (Controller is not { } v || sender is not RadioMenuFlyoutItem item)
            return;
        if (item.Tag is float metres)
            SetDrawDistance(metres);
        else if (await AskNumberAsync("Draw distance", "Metres from the camera (0 draws everything loaded)", v.Renderer.DrawDistance) is { } other)
            SetDrawDistance(other);
        else
            ShowDrawDistance(v.Renderer.DrawDistance);
    }

    /// <summary>How far from the camera objects are drawn; 0 draws everything loaded (View menu and the bridge's <c>overlays</c>).</summary>
    internal void SetDrawDistance(float metres)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.DrawDistance = Settings.DrawDistance = Math.Max(0, metres);
        Settings.Save();
        ShowDrawDistance(v.Renderer.DrawDistance);
    }

    private void ShowDrawDistance(float metres)
    {
        bool listed = false;
        foreach (var item in new[] { DrawDistanceNone, DrawDistance100, DrawDistance200, DrawDistance400, DrawDistance800 })
        {
            item.IsChecked = (float)item.Tag == metres;
            listed |= item.IsChecked;
        }
        DrawDistanceOther.IsChecked = !listed;
        DrawDistanceOther.Text = listed ? Loc.T("Other…") : Loc.F("Other ({0:0} m)…", metres);
    }

    /// <summary>Asks for a number of metres in a dialog; null when cancelled or not a number.</summary>
    private async Task<float?> AskNumberAsync(string title, string header, float initial)
    {
        var box = new NumberBox { Header = Loc.T(header), Value = initial, Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        return await Parts.Ask(this, title, box, "OK") && !double.IsNaN(box.Value) ? (float)box.Value : null;
    }

    // ── textured materials ──

    private void OnMaterialsSwitch(object sender, RoutedEventArgs e)
    {
        if (!_viewRefreshing)
            SetMaterials(MaterialsSwitch.IsOn);
    }

    private void OnMaterialRange(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_viewRefreshing && Controller is { } v)
            SetMaterials(v.Renderer.MaterialRange > 0, (float)e.NewValue);
    }

    private void OnTextureQuality(object sender, SelectionChangedEventArgs e)
    {
        if (!_viewRefreshing && Controller is { } v && TextureQualityBox.SelectedItem is ComboBoxItem { Tag: int size })
            SetMaterials(v.Renderer.MaterialRange > 0, null, size);
    }

    /// <summary>The counters are read when the flyout shows, so they are this moment's.</summary>
    private void OnMaterialsFlyoutOpened(object sender, object e)
    {
        if (Controller is { } v)
            ShowMaterials(v);
    }

    /// <summary>
    /// Textured materials on or off, how far from the camera they load and the largest texture size
    /// (toolbar and the bridge's <c>materials</c>). Off sets the renderer's range to zero; the range
    /// kept in the settings comes back when they are turned on again.
    /// </summary>
    internal void SetMaterials(bool on, float? range = null, int? textures = null)
    {
        if (Controller is not { } v)
            return;
        if (range is { } metres)
            Settings.MaterialRange = metres;
        if (textures is { } size)
            v.Renderer.TextureLimit = Settings.TextureLimit = size;
        v.Renderer.MaterialRange = on ? Settings.MaterialRange : 0;
        Settings.Save();
        ShowMaterials(v);
    }

    private void ShowMaterials(ViewportController v)
    {
        var r = v.Renderer;
        bool on = r.MaterialRange > 0;
        bool was = _viewRefreshing;
        _viewRefreshing = true;
        try
        {
            MaterialsSwitch.IsOn = on;
            MaterialRangeSlider.Value = Settings.MaterialRange;
            MaterialRangeSlider.IsEnabled = on;
            TextureQualityBox.SelectedIndex = Array.IndexOf(TextureSizes, r.TextureLimit);
        }
        finally { _viewRefreshing = was; }
        MaterialRangeText.Text = Loc.F("{0:0} m", Settings.MaterialRange);
        MaterialsLabel.Text = on ? Loc.F("Textures {0:0} m", r.MaterialRange) : Loc.T("No textures");
        MaterialStats.Text = Loc.F("{0:N0} surfaces, {1:N0} textures in {2:N0} MB of {3:N0} MB · {4:N0} drawn", r.SurfaceCount, r.TextureCount,
            r.TextureBytes >> 20, r.TextureBudgetNow >> 20, r.MaterialDraws);
    }
}
