using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;
using LANVORIO.Studio.Audio;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The View menu: shading, wireframe, night, atmosphere, the game's faces,
// decals and surfaces, the distant city, the overlays and icons with their ranges, the field of
// view, variants, and the effects and sounds played in the world. The same renderer and session
// calls as the bridge's overlays, api.view, variants, api.fx and sound ops. Also the timer that
// keeps the toolbar, the menus, the World panel and the layer panel in step with the session, which
// the viewport's keys, the wheel and the bridge change as well.
public sealed partial class MainWindow
{
    /// <summary>How far around the camera the game's own sound spots are heard, in metres.</summary>
    private const float GameSoundReach = 150f;

    /// <summary>The furthest an effect's or a fired game event's sound carries, in metres.</summary>
    private const float EffectSoundReach = 60f;

    /// <summary>How many refreshes pass between two looks at the variants near the camera.</summary>
    private const int VariantRefreshTicks = 10;

    private DispatcherQueueTimer? _viewTimer;
    private bool _viewStarted;
    /// <summary>True while controls are written from the session: the events that raises must not write back.</summary>
    private bool _viewRefreshing;
    private bool _hearSounds, _hearGameSounds;
    private int _viewTicks;
    private string? _variantsShown;

    private MenuBarItem BuildViewMenu()
    {
        var view = new MenuBarItem { Title = Loc.T("View") };
        var items = view.Items;
        var frame = Wire(750, new MenuFlyoutItem { Text = Loc.T("Frame the selection"), Icon = Parts.Icon("\uE71E") });
        frame.KeyboardAcceleratorTextOverride = Settings.KeyFor("Focus");
        items.Add(frame);
        items.Add(new MenuFlyoutSeparator());

        var shading = new MenuFlyoutSubItem { Text = Loc.T("Shading"), Icon = Parts.Icon("\uE790") };
        foreach (var (id, mode, label) in new[]
        {
            (771, SceneShading.Render, "Game materials"), (772, SceneShading.Tinted, "Tinted by kind"),
            (773, SceneShading.Clay, "Clay"), (774, SceneShading.Type, "Coloured by type"),
        })
            shading.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = Loc.T(label), GroupName = "Shading", Tag = mode, IsChecked = Settings.Shading == mode }));
        items.Add(shading);
        items.Add(Wire(751, new ToggleMenuFlyoutItem { Text = Loc.T("Wireframe") }));
        items.Add(Wire(775, new ToggleMenuFlyoutItem { Text = Loc.T("Surfaces (the game's materials)"), IsChecked = true }));
        items.Add(Wire(752, new ToggleMenuFlyoutItem { Text = Loc.T("The game's faces"), IsChecked = Settings.GameFaces }));
        items.Add(Wire(776, new ToggleMenuFlyoutItem { Text = Loc.T("Decals"), IsChecked = Settings.ShowDecals }));
        items.Add(Wire(729, new ToggleMenuFlyoutItem { Text = Loc.T("Night") }));
        items.Add(Wire(728, new ToggleMenuFlyoutItem { Text = Loc.T("Night atmosphere (lights, glow, tone)"), IsChecked = Settings.Atmosphere }));
        items.Add(Wire(727, new ToggleMenuFlyoutItem { Text = Loc.T("Distant city") }));
        items.Add(new MenuFlyoutSeparator());

        var overlays = new MenuFlyoutSubItem { Text = Loc.T("Overlays"), Icon = Parts.Icon("\uE81E") };
        overlays.Items.Add(Wire(754, new ToggleMenuFlyoutItem { Text = Loc.T("Markers of the game's objects"), IsChecked = Settings.ShowMarkerIcons }));
        overlays.Items.Add(Wire(755, new ToggleMenuFlyoutItem { Text = Loc.T("Door icons"), IsChecked = Settings.ShowDoorIcons }));
        var iconRange = new MenuFlyoutSubItem { Text = Loc.T("Icons shown up to") };
        foreach (var (id, metres) in new[] { (756, 25f), (757, 50f), (758, 100f), (759, 200f) })
            iconRange.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = Loc.F("{0:0} m", metres), GroupName = "IconRange", Tag = metres, IsChecked = Settings.IconRange == metres }));
        overlays.Items.Add(iconRange);
        overlays.Items.Add(Wire(753, new ToggleMenuFlyoutItem { Text = Loc.T("Icons of the project's elements"), IsChecked = Settings.ShowProjectIcons }));
        var projectRange = new MenuFlyoutSubItem { Text = Loc.T("Project icons shown up to") };
        foreach (var (id, metres) in new[] { (760, 10f), (761, 25f), (762, 50f), (763, 75f), (764, 150f) })
            projectRange.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = Loc.F("{0:0} m", metres), GroupName = "ProjectIconRange", Tag = metres, IsChecked = Settings.ProjectIconRange == metres }));
        overlays.Items.Add(projectRange);
        overlays.Items.Add(new MenuFlyoutSeparator());
        overlays.Items.Add(Wire(769, new ToggleMenuFlyoutItem { Text = Loc.T("Sector bounds") }));
        overlays.Items.Add(Wire(765, new ToggleMenuFlyoutItem { Text = Loc.T("Selection bounds") }));
        overlays.Items.Add(Wire(770, new ToggleMenuFlyoutItem { Text = Loc.T("Placeholder nodes") }));
        overlays.Items.Add(Wire(766, new ToggleMenuFlyoutItem { Text = Loc.T("Collision") }));
        overlays.Items.Add(Wire(767, new ToggleMenuFlyoutItem { Text = Loc.T("Traffic paths") }));
        overlays.Items.Add(Wire(768, new ToggleMenuFlyoutItem { Text = Loc.T("Navigation") }));
        items.Add(overlays);
        items.Add(Wire(730, new MenuFlyoutSubItem { Text = Loc.T("Variants"), Icon = Parts.Icon("\uE8AB") }));
        items.Add(new MenuFlyoutSeparator());

        items.Add(Wire(731, new ToggleMenuFlyoutItem { Text = Loc.T("Play effects"), IsChecked = Settings.PlayEffects }));
        items.Add(Wire(733, new ToggleMenuFlyoutItem { Text = Loc.T("Hear the project's sounds") }));
        items.Add(Wire(732, new ToggleMenuFlyoutItem { Text = Loc.T("Hear the game's sounds") }));
        items.Add(new MenuFlyoutSeparator());

        var fov = new MenuFlyoutSubItem { Text = Loc.T("Field of view"), Icon = Parts.Icon("\uE7B3") };
        foreach (var (id, degrees) in new[] { (777, 30f), (778, 45f), (779, 60f), (780, 75f), (781, 90f) })
            fov.Items.Add(Wire(id, new MenuFlyoutItem { Text = Loc.F("{0:0}°", degrees), Tag = degrees }));
        items.Add(fov);
        items.Add(BuildLoadingMenu());
        items.Add(BuildDrawDistanceMenu());
        WatchView();
        return view;
    }

    // ── shading and the look of the world ──

    private void OnShadingMenu(object sender, RoutedEventArgs e)
    {
        if (Controller is not { } v || sender is not RadioMenuFlyoutItem { Tag: SceneShading shading })
            return;
        v.Renderer.Shading = Settings.Shading = shading;
        Settings.Save();
    }

    private void OnWireframeMenu(object sender, RoutedEventArgs e) => SetWireframe(WireframeMenu.IsChecked);

    private void OnWireframeToggle(object sender, RoutedEventArgs e) => SetWireframe(WireframeButton.IsChecked == true);

    private void SetWireframe(bool on)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.Wireframe = on;
        WireframeMenu.IsChecked = on;
        WireframeButton.IsChecked = on;
    }

    private void OnNightMenu(object sender, RoutedEventArgs e) => SetNight(NightMenu.IsChecked);

    private void OnNightSwitch(object sender, RoutedEventArgs e)
    {
        if (!_viewRefreshing)
            SetNight(NightSwitch.IsOn);
    }

    /// <summary>The night preview: the sky dark and the placed lights lit.</summary>
    private void SetNight(bool on)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.NightPreview = on;
        NightMenu.IsChecked = on;
        _viewRefreshing = true;
        try { NightSwitch.IsOn = on; }
        finally { _viewRefreshing = false; }
    }

    private void OnAtmosphereMenu(object sender, RoutedEventArgs e) => SetAtmosphere(AtmosphereMenu.IsChecked);

    private void OnAtmosphereToggle(object sender, RoutedEventArgs e) => SetAtmosphere(AtmosphereButton.IsChecked == true);

    private void SetAtmosphere(bool on)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.Atmosphere = Settings.Atmosphere = on;
        Settings.Save();
        AtmosphereMenu.IsChecked = on;
        AtmosphereButton.IsChecked = on;
    }

    private void OnGameFacesMenu(object sender, RoutedEventArgs e)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.GameFaces = Settings.GameFaces = GameFacesMenu.IsChecked;
        Settings.Save();
    }

    private void OnDecalsMenu(object sender, RoutedEventArgs e)
    {
        if (Controller is not { } v)
            return;
        v.Renderer.ShowDecals = Settings.ShowDecals = DecalsMenu.IsChecked;
        Settings.Save();
    }

    /// <summary>The game's own surface materials on the meshes; off draws them plain (and decals cannot be picked).</summary>
    private void OnSurfacesMenu(object sender, RoutedEventArgs e)
    {
        if (Controller is { } v)
            v.Renderer.GameMaterials = SurfacesMenu.IsChecked;
    }

    private void OnDistantMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.DistantCity = DistantMenu.IsChecked;
    }

    // ── overlays and icons ──

    private void OnMarkersMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        s.ShowMarkers = MarkersMenu.IsChecked;
        Settings.Save();
    }

    private void OnDoorIconsMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        s.ShowDoorIcons = DoorIconsMenu.IsChecked;
        Settings.Save();
    }

    private void OnIconRangeMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioMenuFlyoutItem { Tag: float metres })
            return;
        Settings.IconRange = metres;
        Settings.Save();
    }

    private void OnProjectIconsMenu(object sender, RoutedEventArgs e) => SetProjectIcons(ProjectIconsMenu.IsChecked, null);

    private void OnProjectIconRangeMenu(object sender, RoutedEventArgs e)
    {
        if (sender is RadioMenuFlyoutItem { Tag: float metres })
            SetProjectIcons(null, metres);
    }

    /// <summary>Shows or hides the project's element icons and sets how far they show; null leaves either as it is (View menu and the bridge's <c>overlays</c>).</summary>
    internal void SetProjectIcons(bool? shown, float? range)
    {
        if (Controller?.Session is not { } s)
            return;
        if (shown is { } on) s.ShowProjectIcons = on;
        if (range is { } metres) s.ProjectIconRange = metres;
        Settings.Save();
        ShowIcons(s);
    }

    private void ShowIcons(StudioSession s)
    {
        ProjectIconsMenu.IsChecked = s.ShowProjectIcons;
        foreach (var item in new[] { ProjectIconRange10, ProjectIconRange25, ProjectIconRange50, ProjectIconRange75, ProjectIconRange150 })
            item.IsChecked = (float)item.Tag == s.ProjectIconRange;
        foreach (var item in new[] { IconRange25, IconRange50, IconRange100, IconRange200 })
            item.IsChecked = (float)item.Tag == Settings.IconRange;
        MarkersMenu.IsChecked = s.ShowMarkers;
        DoorIconsMenu.IsChecked = s.ShowDoorIcons;
    }

    private void OnSectorBoundsMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.ShowSectorBounds = SectorBoundsMenu.IsChecked;
    }

    private void OnSelectionBoundsMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.ShowSelectionBounds = SelectionBoundsMenu.IsChecked;
    }

    private void OnPlaceholderMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.ShowPlaceholders = PlaceholderMenu.IsChecked;
    }

    private void OnTrafficMenu(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        s.ShowTrafficOverlay = TrafficMenu.IsChecked;
        // The game's lanes load the first time they are shown.
        if (s.ShowTrafficOverlay) s.EnsureTraffic();
    }

    private void OnNavigationMenu(object sender, RoutedEventArgs e) => SetNavigationOverlay(NavigationMenu.IsChecked);

    private void OnFieldOfViewMenu(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { Tag: float degrees })
            SetFieldOfView(degrees);
    }

    // ── variants ──

    /// <summary>
    /// The Variants submenu as entries: the default set, every variant, then each variant shown now
    /// or found near the camera, with whether it is shown. The bridge's <c>variants</c> reports it.
    /// </summary>
    internal object[] VariantMenuEntries() => VariantEntries().Select(e => (object)new { text = e.Text, @checked = e.Checked }).ToArray();

    private List<(string Text, bool Checked, VariantSelection Choice)> VariantEntries()
    {
        var entries = new List<(string, bool, VariantSelection)>();
        if (Controller?.Session is not { } s)
            return entries;
        var shown = s.Variants;
        entries.Add((Loc.T("Default variants"), !shown.All && shown.Names.Count == 0, VariantSelection.Default));
        entries.Add((Loc.T("Every variant"), shown.All, VariantSelection.Of(true, [])));
        var near = s.NearbyVariants().ToDictionary(n => n.Name, StringComparer.OrdinalIgnoreCase);
        foreach (string name in shown.Names.Concat(near.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            bool on = shown.Names.Contains(name);
            string text = near.TryGetValue(name, out var n) ? Loc.F("{0} ({1:N0} objects, {2:0} m)", name, n.Objects, n.Distance) : name;
            // Picking one variant leaves "every variant" for the named set.
            var names = on ? shown.Names.Remove(name) : shown.Names.Add(name);
            entries.Add((text, on || shown.All, VariantSelection.Of(false, names)));
        }
        return entries;
    }

    /// <summary>Refills the Variants submenu when what it would show has changed.</summary>
    private void RefreshVariantsMenu()
    {
        var entries = VariantEntries();
        string key = string.Join("\n", entries.Select(e => e.Text + (e.Checked ? "*" : "")));
        if (key == _variantsShown)
            return;
        _variantsShown = key;
        VariantsMenu.Items.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            var (text, on, choice) = entries[i];
            if (i == 2) VariantsMenu.Items.Add(new MenuFlyoutSeparator());
            var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on, Tag = choice };
            item.Click += OnVariantItem;
            VariantsMenu.Items.Add(item);
        }
        if (entries.Count == 2)
            VariantsMenu.Items.Add(new MenuFlyoutItem { Text = Loc.T("No variant near the camera"), IsEnabled = false });
    }

    private void OnVariantItem(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s || sender is not MenuFlyoutItem { Tag: VariantSelection choice })
            return;
        s.SetVariants(choice);
        RefreshVariantsMenu();
    }

    // ── effects and sounds ──

    private void OnPlayEffectsMenu(object sender, RoutedEventArgs e) => SetPlayEffects(PlayEffectsMenu.IsChecked);

    /// <summary>Plays the world's effects, or stops them (View menu and the bridge's <c>api.fx.play</c>).</summary>
    internal void SetPlayEffects(bool on)
    {
        if (Controller?.Session is not { } s)
            return;
        s.PlayEffects = on;
        Settings.Save();
        PlayEffectsMenu.IsChecked = on;
    }

    /// <summary>The selected effect plays again from its start (the inspector's Restart).</summary>
    private void OnEffectRestart(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { SelectedId: { } id } s)
            s.RestartEffect(id);
    }

    /// <summary>How bright the effects' particles draw (the bridge's <c>api.fx.play</c> exposure).</summary>
    internal void SetEffectExposure(float exposure)
    {
        if (Controller is { } v)
            v.Renderer.EffectExposure = exposure;
    }

    /// <summary>How bright the lights' gradient sprites draw (the bridge's <c>api.fx.play</c> gradient_exposure).</summary>
    internal void SetLightGradientExposure(float exposure)
    {
        if (Controller is { } v)
            v.Renderer.LightGradientExposure = exposure;
    }

    private void OnHearSoundsMenu(object sender, RoutedEventArgs e) => SetHearSounds(HearSoundsMenu.IsChecked);

    /// <summary>The project's custom sounds heard where they are placed, from the camera (View menu and the bridge's <c>api.sounds.hear</c>).</summary>
    internal void SetHearSounds(bool on)
    {
        _hearSounds = on;
        HearSoundsMenu.IsChecked = on;
        if (!on) _studioAudio?.StopSpatial();
        UpdateWorldAudio();
    }

    private void OnHearGameSoundsMenu(object sender, RoutedEventArgs e) => SetHearGameSounds(HearGameSoundsMenu.IsChecked);

    /// <summary>
    /// The game's own sound spots heard around the camera, with the sounds effects and fired events
    /// make (View menu and the bridge's <c>api.gamesounds.hear</c>). On starts reading the game's
    /// soundbanks when they are not read yet.
    /// </summary>
    internal void SetHearGameSounds(bool on)
    {
        _hearGameSounds = on;
        HearGameSoundsMenu.IsChecked = on;
        if (Controller?.Session is not { } s)
            return;
        if (on)
        {
            _ = s.GameSoundsAsync();
            if (s.GameSoundsLoading) s.Status = Loc.T("Reading the game's sounds…");
        }
        else
        {
            _studioAudio?.StopGameSpatial();
            // Looping events fired so far stop with it, so they fire again when asked next.
            s.ClearTongueAudio();
        }
        UpdateWorldAudio();
    }

    /// <summary>Where the listener is and which way its right ear points, in game space.</summary>
    private static (Vector3 Listener, Vector3 Right) Listener(StudioSession s)
    {
        var (at, _, _, forward) = s.CameraGame();
        var right = Vector3.Cross(forward, Vector3.UnitZ);
        return (at, right.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(right));
    }

    /// <summary>Moves the world's sounds to where the camera is now: the project's custom sounds and the game's spots.</summary>
    private void UpdateWorldAudio()
    {
        if (Controller?.Session is not { } s)
            return;
        var (listener, right) = Listener(s);
        if (_hearSounds)
        {
            var sources = new List<StudioAudio.Source>();
            foreach (var element in s.Elements.Values)
                if (element.Properties is { Kind: ElementKind.CustomSound, Audio: { } audio } && !s.HiddenIds.Contains(element.Id)
                    && s.CustomSounds.Get(audio.Sound) is { } sound)
                    sources.Add(new(element.Id, s.CustomSounds.FilePath(sound), element.Transform.Position, audio, element.Properties.Radius));
            StudioAudio.UpdateSpatial(sources, listener, right);
        }
        if (_hearGameSounds && s.GameSoundsReady is { } sounds)
            StudioAudio.UpdateGameSpatial(sounds, s.SoundEmitters(listener, GameSoundReach)
                .Select(e => new StudioAudio.GameSource(e.Id, e.Event, e.At, e.Range)).ToList(), listener, right);
        // The running playbacks follow their own clocks.
        _studioAudio?.Tick();
    }

    /// <summary>An effect's sound, or a game event fired in the world, heard from the camera while the game's sounds are on.</summary>
    private void PlayEffectSound(string name, Vector3 at)
    {
        if (!_hearGameSounds || Controller?.Session is not { GameSoundsReady: { } sounds } s)
            return;
        var (listener, right) = Listener(s);
        StudioAudio.PlayAt(sounds, name, at, listener, right, EffectSoundReach);
    }

    // ── keeping the controls in step with the session ──

    /// <summary>Starts the timer that keeps this area's controls in step; the first builder to run starts it.</summary>
    private void WatchView()
    {
        if (_viewTimer is not null)
            return;
        _viewTimer = DispatcherQueue.CreateTimer();
        _viewTimer.Interval = TimeSpan.FromMilliseconds(100);
        UiDispatch.OnTick(_viewTimer, RefreshView);
        _viewTimer.Start();
        // The controller is disposed when the window closes; nothing may read it after.
        Closed += (_, _) => _viewTimer.Stop();
    }

    /// <summary>What the session takes from the settings and the window once it exists.</summary>
    private void StartView(StudioSession s)
    {
        _viewStarted = true;
        s.Pivot = Settings.Pivot;
        // The effects' sounds and the game events fired in the world reach the speakers through the window.
        s.EffectSound = (name, at) => DispatcherQueue.TryEnqueue(() => PlayEffectSound(name, at));
    }

    private void RefreshView()
    {
        if (Controller is not { } v)
            return;
        var s = v.Session;
        if (!_viewStarted)
            StartView(s);
        var r = v.Renderer;
        _viewRefreshing = true;
        try
        {
            ShowTool(v.Tool);
            FlyModeButton.IsChecked = v.Navigation == NavigationMode.Fly;
            WalkModeButton.IsChecked = v.Navigation == NavigationMode.Walk;
            SpeedSlider.Value = Math.Log2(v.FlySpeed);
            SpeedLabel.Text = SpeedText(v.FlySpeed);
            FieldOfViewLabel.Text = Loc.F("{0:0}°", s.Camera.FieldOfView);
            DistanceBox.SelectedIndex = (int)s.Distance;
            ShowLayer(s.Layer);

            foreach (var item in new[] { ShadeMaterial, ShadeTinted, ShadeClay, ShadeType })
                item.IsChecked = (SceneShading)item.Tag == r.Shading;
            WireframeMenu.IsChecked = r.Wireframe;
            WireframeButton.IsChecked = r.Wireframe;
            AtmosphereMenu.IsChecked = r.Atmosphere;
            AtmosphereButton.IsChecked = r.Atmosphere;
            NightMenu.IsChecked = r.NightPreview;
            NightSwitch.IsOn = r.NightPreview;
            GameFacesMenu.IsChecked = r.GameFaces;
            DecalsMenu.IsChecked = r.ShowDecals;
            SurfacesMenu.IsChecked = r.GameMaterials;
            DistantMenu.IsChecked = s.DistantCity;
            SectorBoundsMenu.IsChecked = s.ShowSectorBounds;
            SelectionBoundsMenu.IsChecked = s.ShowSelectionBounds;
            PlaceholderMenu.IsChecked = s.ShowPlaceholders;
            CollisionMenu.IsChecked = s.ShowCollision;
            ShowCollisionBox.IsChecked = s.ShowCollision;
            ShowOccludersBox.IsChecked = s.ShowOccluders;
            TrafficMenu.IsChecked = s.ShowTrafficOverlay;
            NavigationMenu.IsChecked = s.ShowNavigation;
            PlayEffectsMenu.IsChecked = s.PlayEffects;
            PreflightMenu.IsChecked = Settings.Preflight;
            PreflightMenu.Text = PreflightText(s.Preflight);
            AlignPlacedMenu.IsChecked = Settings.AlignPlaced;
            BlenderKeysMenu.IsChecked = Settings.BlenderKeys == true;
            ShowIcons(s);
            ShowLoading(s);
            ShowDrawDistance(r.DrawDistance);
            ShowMaterials(v);
            if (_viewTicks++ % VariantRefreshTicks == 0)
                RefreshVariantsMenu();
            RefreshLayerPanelIfChanged(s);
            if (Settings.Bookmarks.Count != _bookmarksShown)
                RefreshBookmarks();
        }
        finally { _viewRefreshing = false; }
        if (_hearSounds || _hearGameSounds)
            UpdateWorldAudio();
        else
            _studioAudio?.Tick();
    }
}
