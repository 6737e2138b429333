using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;

namespace LANVORIO.Studio;

// The radial menu of shortcuts (Viewport/RadialMenu.cs), opened over the view by its key (the
// "Radial" shortcut) and driven by the bridge's radial op: the tools, the selection's actions, the
// edit layers, a few view toggles, fly or walk, the Add tab, undo and redo.
public sealed partial class MainWindow
{
    private RadialMenu? _radial;
    /// <summary>Where the pointer is over the view, in device-independent units; null while it is elsewhere.</summary>
    private Point? _viewPointer;
    private bool _viewPointerTracked;

    /// <summary>Follows the pointer over the view (the controller marks its events handled, so this listens to handled ones too).</summary>
    private void TrackViewportPointer()
    {
        if (_viewPointerTracked)
            return;
        _viewPointerTracked = true;
        ViewportArea.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, e) => _viewPointer = e.GetCurrentPoint(ToolbarCanvas).Position), true);
        ViewportArea.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler((_, _) => _viewPointer = null), true);
    }

    /// <summary>The menu, made the first time it opens: its layer covers the toolbar's canvas, above the toolbar.</summary>
    private RadialMenu Radial()
    {
        if (_radial is { } made)
            return made;
        var radial = _radial = new RadialMenu();
        var layer = (FrameworkElement)radial.Layer;
        void Fit()
        {
            layer.Width = ToolbarCanvas.ActualWidth;
            layer.Height = ToolbarCanvas.ActualHeight;
        }
        Fit();
        ToolbarCanvas.SizeChanged += (_, _) => Fit();
        ToolbarCanvas.Children.Add(layer);
        // The menu's key held down keeps it open; letting go picks what the pointer is on. Esc closes it.
        ViewportFocus.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler((_, e) =>
        {
            if (Enum.TryParse(Settings.KeyFor("Radial"), out VirtualKey key) && e.Key == key)
                radial.Release();
        }), true);
        ViewportFocus.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key == VirtualKey.Escape && radial.IsOpen)
            {
                radial.Close();
                e.Handled = true;
            }
        }), true);
        return radial;
    }

    /// <summary>What the menu offers now; the lit items and the enabled ones follow the session.</summary>
    private IReadOnlyList<RadialItem> RadialItems(ViewportController v)
    {
        var s = v.Session;
        bool selected = s.SelectedId is not null;
        string Key(string action) => Settings.KeyFor(action).Replace("Number", "");
        RadialItem Action(string label, string glyph, string key, Action run, bool enabled = true) => new(Loc.T(label), glyph, key, run, IsEnabled: enabled);
        RadialItem Toggle(string label, string glyph, Func<bool> on, Action<bool> set) => new(Loc.T(label), glyph, "", () => set(!on()), Checked: on);
        return
        [
            new(Loc.T("Tools"), "\uE8B0", Items: ToolButtons.Select(t => new RadialItem(Loc.T(t.Label), t.Glyph, Key(t.Tool.ToString()), () => SetTool(t.Tool), Checked: () => v.Tool == t.Tool)).ToList()),
            new(Loc.T("Selection"), "\uE8B3", Items:
            [
                Action("Frame", "\uE71E", Key("Focus"), s.FrameSelection, selected),
                Action("Drop to the ground", "\uE74B", Key("Drop"), s.DropSelectedToGround, selected),
                Action("Duplicate", "\uE8C8", "", s.DuplicateSelected, selected),
                Action("Hide", "\uED1A", Key("Hide"), s.HideSelected, selected),
                Action("Isolate", "\uE71D", "Shift+" + Key("Hide"), s.ToggleIsolation),
                Action("Show everything", "\uE890", "Alt+" + Key("Hide"), s.RevealAll),
                Action("Lock or unlock", "\uE72E", Key("Lock"), s.ToggleLockSelected, selected),
                Action("Delete", "\uE74D", Key("Delete"), s.DeleteSelected, selected),
            ]),
            new(Loc.T("Layers"), "\uE81E", Items: Enum.GetValues<StudioSession.EditLayer>()
                .Select(layer => new RadialItem(LayerName(layer), LayerGlyph(layer), "", () => SetLayer(layer), Checked: () => s.Layer == layer)).ToList()),
            new(Loc.T("View"), "\uE7B3", Items:
            [
                Toggle("Wireframe", "\uE8A9", () => v.Renderer.Wireframe, SetWireframe),
                Toggle("Night", "\uE708", () => v.Renderer.NightPreview, SetNight),
                Toggle("Night atmosphere", "\uE706", () => v.Renderer.Atmosphere, SetAtmosphere),
                Toggle("Collision", "\uE81E", () => s.ShowCollision, ShowCollisionEverywhere),
                Toggle("Play effects", "\uE945", () => s.PlayEffects, SetPlayEffects),
            ]),
            v.Navigation == NavigationMode.Fly
                ? Action("Walk", "\uE805", Key("ToggleWalk"), () => SetNavigation(NavigationMode.Walk))
                : Action("Fly", "\uE709", Key("ToggleWalk"), () => SetNavigation(NavigationMode.Fly)),
            Action("Add objects", "\uE710", "", () => ShowTab("Add")),
            Action("Undo", "\uE7A7", "Ctrl+Z", s.Undo, s.Document.CanUndo),
            Action("Redo", "\uE7A6", "Ctrl+Y", s.Redo, s.Document.CanRedo),
        ];
    }

    /// <summary>
    /// The radial menu as its key and the bridge's <c>radial</c> drive it: <c>state</c>; <c>open</c>
    /// at a pixel of the view (<paramref name="at"/>, else where the pointer is, else the middle);
    /// <c>point</c> at a category's item by their labels; <c>click</c> the pointed item;
    /// <c>release</c> as the key coming up; <c>close</c>.
    /// </summary>
    internal object RadialAutomation(string action, double[]? at, string? category, string? item)
    {
        if (Controller is not { } v)
            return new { ok = false, error = "The view is not ready." };
        var radial = Radial();
        bool ok = true;
        switch (action)
        {
            case "state": break;
            case "open":
                // The held key repeats: a menu already open from it stays as it is.
                if (at is null && radial.IsOpen)
                    break;
                double scale = Math.Max(0.01, Viewport.CompositionScaleX);
                Point where = at is [var x, var y] ? new Point(x / scale, y / scale)
                    : _viewPointer ?? new Point(ToolbarCanvas.ActualWidth / 2, ToolbarCanvas.ActualHeight / 2);
                radial.Open(where, RadialItems(v), Loc.T("Point at an item and let go of the key, or click it"));
                break;
            case "point":
                ok = radial.IsOpen && category is not null && radial.PointAt(category, item) is not null;
                break;
            case "click": ok = radial.Click(); break;
            case "release": radial.Release(); break;
            case "close": radial.Close(); break;
            default: throw new ArgumentException("radial: state, open, point, click, release or close.");
        }
        return new
        {
            ok,
            open = radial.IsOpen,
            held = radial.Held,
            pointed = radial.PointedLabel,
            items = radial.IsOpen ? RadialItems(v).Select(Describe).ToArray() : null,
        };

        static object Describe(RadialItem i) => new
        {
            label = i.Label, shortcut = i.Shortcut, enabled = i.IsEnabled, @checked = i.Checked?.Invoke() ?? false,
            items = i.HasChildren ? i.Children.Select(Describe).ToArray() : null,
        };
    }
}
