/*
 * Builds the About LANVORIO Studio window in code: an about page and a credits page that share one
 * grid row, with only one visible at a time. The credits page lists the static Components array,
 * filtered by the search box, and shows the picked entry's licence, use and link in a side pane.
 * ShowPage switches pages and keeps the selector bar in step; Filter rebuilds the list and keeps
 * the selection when it is still listed; Select picks an entry by name; State reports what is
 * shown. The constructor must build both pages before it calls Filter and ShowPage, since both
 * touch every part of the tree.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace LANVORIO.Studio;

/// <summary>
/// About LANVORIO Studio and the credits of what it is made with: the packages the projects reference and the
/// stand-ins of stubs/ for what is not to be had. Its tree is built in code; the bridge's <c>credits</c> drives it
/// through <see cref="ShowPage"/>, <see cref="Filter"/>, <see cref="Select"/> and <see cref="State"/>.
/// </summary>
internal sealed class CreditsWindow : Window
{
    /// <summary>One dependency: what it is, its licence, where it lives and what the Studio uses it for.</summary>
    private sealed record Component(string Name, string Version, string Kind, string Licence, string? Url, string UsedFor);

    /// <summary>
    /// The array's order is the list's order. A null Url hides the link button, and an empty
    /// Version leaves the number out of both the list row and the detail text.
    /// </summary>
    private static readonly Component[] Components =
    [
        new("Windows App SDK (WinUI 3)", "1.8", "Package", "Microsoft Software License Terms", "https://github.com/microsoft/WindowsAppSDK", "The Studio's windows and controls."),
        new("Vortice.Direct3D11 and Vortice.DXGI", "3.8.3", "Package", "MIT", "https://github.com/amerkoleci/Vortice.Windows", "Direct3D 11 drawing of the world."),
        new("ImGui.NET", "1.89.1", "Package", "MIT", "https://github.com/ImGuiNET/ImGui.NET", "The viewport's overlay: the AI agents' marks and the frame statistics."),
        new("NAudio (Core, Wasapi, WinMM)", "2.2.1", "Package", "MIT", "https://github.com/naudio/NAudio", "Playing sounds and the game's audio."),
        new("NVorbis", "0.10.5", "Package", "MIT", "https://github.com/NVorbis/NVorbis", "Reading Ogg Vorbis sounds."),
        new("Concentus", "2.2.3", "Package", "BSD-3-Clause", "https://github.com/lostromb/concentus", "Reading Opus sounds."),
        new("BCnEncoder.Net", "2.3.0", "Package", "MIT OR Unlicense", "https://github.com/Nominom/BCnEncoder.NET", "Compressed textures."),
        new("SixLabors.ImageSharp", "2.1.13", "Package", "Apache-2.0", "https://github.com/SixLabors/ImageSharp", "Reading and writing images."),
        new("SharpGLTF.Core", "1.0.7", "Package", "MIT", "https://github.com/vpenades/SharpGLTF", "Importing 3D models (glTF)."),
        new("YamlDotNet", "18.1.0", "Package", "MIT", "https://github.com/aaubry/YamlDotNet", "Reading the files of a World Builder import."),
        new("System.Drawing.Common", "10.0.12", "Package", "MIT", "https://github.com/dotnet/winforms", "The AI bridge's screenshots of the Studio's windows."),
        new("ModelContextProtocol", "2.4.0", "Package", "Apache-2.0", "https://github.com/modelcontextprotocol/csharp-sdk", "The MCP server AI agents start (LANVORIO.Mcp)."),
        new("WolvenKit", "", "Stand-in", "This project's own code", Brand.WolvenKitUrl, "The game's files and archives: stubs/WolvenKit stands in for the toolkit with its own simple formats."),
        new("DotRecast", "", "Stand-in", "This project's own code", null, "Navigation meshes: stubs/DotRecast turns walkable triangles into the polygon mesh."),
        new("NAudio.Vorbis", "", "Stand-in", "This project's own code", null, "stubs/NAudio.Vorbis: a Vorbis wave reader over NVorbis."),
        new("SharpGLTF.Toolkit", "", "Stand-in", "This project's own code", null, "stubs/SharpGLTF.Toolkit: the model accessors over SharpGLTF.Core."),
        new("LANVORIO.Render devices", "", "Stand-in", "This project's own code", null, "stubs/Render: the renderer's device classes, which keep what they are handed."),
        new("Collaboration server", "", "Stand-in", "This project's own code", null, "stubs/CollabServer: accounts, live sessions and cloud projects in memory, with a plain sign-in."),
        new("Game installation", "", "Stand-in", "This project's own code", null, "stubs/GameInstall: writes a small synthetic game install to open."),
    ];

    private readonly ScrollViewer _about;
    private readonly Grid _credits;
    private readonly SelectorBar _pages = new();
    private readonly TextBox _search = new() { PlaceholderText = Loc.T("Search the components") };
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _name = new() { FontWeight = FontWeights.SemiBold, FontSize = 18, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly HyperlinkButton _link = new();
    /// <summary>
    /// Holds the trimmed search text that Matches reads, so Filter sets it before the list is
    /// rebuilt.
    /// </summary>
    private string _filter = "";

    /// <summary>The page shown: about or credits.</summary>
    public string Page { get; private set; } = "about";

    public CreditsWindow()
    {
        Title = Loc.T("About LANVORIO Studio");
        Brand.SetIcon(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(760, 560));

        _pages.Items.Add(new SelectorBarItem { Text = Loc.T("About"), Tag = "about" });
        _pages.Items.Add(new SelectorBarItem { Text = Loc.T("Credits"), Tag = "credits" });
        // Checking against Page prevents a loop: ShowPage sets SelectedItem, which raises this
        // event again, but by then the tag equals Page and nothing more happens.
        _pages.SelectionChanged += (_, _) =>
        {
            if (_pages.SelectedItem?.Tag is string page && page != Page) ShowPage(page);
        };

        // Links on the about page: one opens the artist's site through Brand, the other switches
        // this window to the credits page.
        var open77 = new HyperlinkButton { Content = Loc.T("Open//77, the artist's site") };
        open77.Click += (_, _) => Brand.OpenOpen77Site();
        var credits = new HyperlinkButton { Content = Loc.T("What the Studio is made with") };
        credits.Click += (_, _) => ShowPage("credits");
        _about = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Padding = new Thickness(24),
                Children =
                {
                    new Image { Source = new BitmapImage(new Uri(Brand.LogoUri)), Height = 64, HorizontalAlignment = HorizontalAlignment.Left },
                    new TextBlock { Text = "LANVORIO Studio", FontSize = 24, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = Brand.BuildLabel },
                    new TextBlock { Text = Loc.T("A level editor for the game's open world: your edits stay in a project of their own and leave as a mod."), TextWrapping = TextWrapping.Wrap },
                    open77,
                    credits,
                },
            },
        };

        // Filter writes the text back into the box only when it differs, so typing here does not
        // raise TextChanged a second time.
        _search.TextChanged += (_, _) => Filter(_search.Text);
        // A cleared selection, as when Filter empties the list, gives null, and ShowDetail then
        // shows the prompt.
        _list.SelectionChanged += (_, _) => ShowDetail((_list.SelectedItem as ListViewItem)?.Tag as Component);
        _link.Click += (_, _) =>
        {
            // The tag is null when no component is shown, so a click then does nothing.
            if (_link.Tag is string url) Brand.OpenUrl(url);
        };
        // Left column, 300 px wide: the search box on an auto-height row above the list, which
        // takes the rest.
        var left = new Grid { RowSpacing = 8, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        left.Children.Add(_search);
        Grid.SetRow(_list, 1);
        left.Children.Add(_list);
        var right = new ScrollViewer { Content = new StackPanel { Spacing = 8, Children = { _name, _detail, _link } } };
        Grid.SetColumn(right, 1);
        _credits = new Grid
        {
            Padding = new Thickness(16),
            ColumnSpacing = 16,
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(300) }, new ColumnDefinition() },
            Children = { left, right },
        };

        // Row 0 holds the selector bar; both pages go in row 1, and ShowPage collapses whichever
        // is not shown.
        var root = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        root.Children.Add(_pages);
        Grid.SetRow(_about, 1);
        Grid.SetRow(_credits, 1);
        root.Children.Add(_about);
        root.Children.Add(_credits);
        Content = root;
        // Fills the list with every component and shows the prompt, since nothing is selected yet.
        // ShowPage then sets the selector bar, whose handler finds the page already current and
        // returns.
        Filter("");
        ShowPage("about");
    }

    /// <summary>Shows the about or the credits page.</summary>
    public void ShowPage(string page)
    {
        // Any other value throws rather than leaving both pages collapsed.
        if (page is not ("about" or "credits"))
            throw new ArgumentException("page: about or credits.");
        Page = page;
        _about.Visibility = page == "about" ? Visibility.Visible : Visibility.Collapsed;
        _credits.Visibility = page == "credits" ? Visibility.Visible : Visibility.Collapsed;
        // Always finds an item, because only the two tags checked above reach this line.
        _pages.SelectedItem = _pages.Items.First(i => (string)i.Tag == page);
        Title = Loc.T(page == "about" ? "About LANVORIO Studio" : "Credits");
    }

    /// <summary>Lists the components whose name, kind, licence or use holds <paramref name="text"/>; the selection stays if it is still listed.</summary>
    public void Filter(string text)
    {
        // Only the matching text is trimmed; the box keeps what was typed. For example, " mit "
        // matches every licence containing "MIT", whatever the letter case.
        _filter = text.Trim();
        if (_search.Text != text) _search.Text = text;
        // The selection is read before Clear empties the list. Components are records compared by
        // value, so the test below finds the same entry again.
        var selected = (_list.SelectedItem as ListViewItem)?.Tag as Component;
        _list.Items.Clear();
        foreach (Component component in Components.Where(Matches))
        {
            var item = new ListViewItem
            {
                Tag = component,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = component.Name },
                        new TextBlock { Text = Loc.T(component.Kind) + (component.Version.Length > 0 ? " " + component.Version : "") + " · " + component.Licence, Opacity = 0.7, FontSize = 12 },
                    },
                },
            };
            _list.Items.Add(item);
            // Restoring the selection raises SelectionChanged, which shows that component's detail
            // again.
            if (component == selected) _list.SelectedItem = item;
        }
        // When the old selection is filtered out, the pane goes back to the prompt rather than
        // showing a component that is no longer listed.
        if (_list.SelectedItem is null) ShowDetail(null);
    }

    /// <summary>
    /// An empty filter matches everything. Otherwise any of four fields may hold the text: "Vorbis"
    /// matches NVorbis and NAudio.Vorbis by name, and the Opus reader through no field, so it drops
    /// out.
    /// </summary>
    private bool Matches(Component component) => _filter.Length == 0
        || new[] { component.Name, component.Kind, component.Licence, component.UsedFor }.Any(t => t.Contains(_filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>Selects the listed component named <paramref name="name"/> (the whole name, or its start); false when none is listed.</summary>
    public bool Select(string name)
    {
        // An exact name wins over a prefix, so "ImGui" picks ImGui.NET. Only listed items are
        // searched: while a filter hides a component, Select returns false for it.
        ListViewItem? item = _list.Items.OfType<ListViewItem>().FirstOrDefault(i => string.Equals(((Component)i.Tag).Name, name, StringComparison.OrdinalIgnoreCase))
            ?? _list.Items.OfType<ListViewItem>().FirstOrDefault(i => ((Component)i.Tag).Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        if (item is null) return false;
        // Switches to the credits page first, so the selection it makes is visible.
        ShowPage("credits");
        _list.SelectedItem = item;
        ShowDetail((Component)item.Tag);
        return true;
    }

    private void ShowDetail(Component? component)
    {
        // With no component, the name line holds the prompt and the detail text is empty.
        _name.Text = component?.Name ?? Loc.T("Pick a component to see its licence and what it does here.");
        // The first line is the translated kind, then a space and the version when there is one.
        // The licence follows on its own line, and the use after a blank line.
        _detail.Text = component is null ? ""
            : Loc.F("{0}{1}\nLicence: {2}\n\n{3}", Loc.T(component.Kind), component.Version.Length > 0 ? " " + component.Version : "", component.Licence, component.UsedFor);
        _link.Tag = component?.Url;
        _link.Content = component?.Url ?? "";
        _link.Visibility = component?.Url is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>What the window shows, for the bridge.</summary>
    public object State()
    {
        // Reports the live list in its order. When shown is shorter than total, the filter hides
        // the rest; selected, licence and url are null while nothing is picked.
        var selected = (_list.SelectedItem as ListViewItem)?.Tag as Component;
        return new
        {
            ok = true,
            page = Page,
            filter = _filter,
            shown = _list.Items.OfType<ListViewItem>().Select(i => ((Component)i.Tag).Name).ToArray(),
            total = Components.Length,
            selected = selected?.Name,
            licence = selected?.Licence,
            url = selected?.Url,
        };
    }
}
