using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

/// <summary>The Add panel's grid of asset results.</summary>
/// <remarks>
/// Holds any items (game assets, custom meshes, effects, road types): <see cref="Describe"/> says
/// what each tile shows. The tiles are built when the items are shown, so callers keep the result
/// lists short (a search returns a few hundred at most).
/// </remarks>
public sealed partial class AssetGrid : UserControl
{
    private readonly GridView _grid = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly List<object> _items = [];

    public AssetGrid()
    {
        Content = _grid;
        _grid.SelectionChanged += (_, _) => SelectionChanged?.Invoke(Selected);
        _grid.DoubleTapped += (_, e) =>
        {
            if (Selected is { } item) { e.Handled = true; Invoked?.Invoke(item); }
        };
    }

    /// <summary>What a tile shows for an item: its name, a second line and a Segoe glyph.</summary>
    public Func<object, (string Name, string Detail, string Glyph)> Describe { get; set; } =
        item => (item.ToString() ?? "", "", "\uE7B8");

    /// <summary>The items shown, in tile order.</summary>
    public IReadOnlyList<object> Items => _items;

    /// <summary>The selected tile's index, -1 for none; setting it scrolls the tile into view.</summary>
    public int SelectedIndex
    {
        get => _grid.SelectedIndex;
        set
        {
            _grid.SelectedIndex = value >= 0 && value < _items.Count ? value : -1;
            if (_grid.SelectedItem is { } tile) _grid.ScrollIntoView(tile);
        }
    }

    /// <summary>The selected item, or null.</summary>
    public object? Selected => SelectedIndex is var i && i >= 0 && i < _items.Count ? _items[i] : null;

    /// <summary>Raised with the new selection (null when cleared).</summary>
    public event Action<object?>? SelectionChanged;

    /// <summary>Raised on a double tap of a tile, with its item.</summary>
    public event Action<object>? Invoked;

    /// <summary>Raised when the pointer enters a tile (with the tile) and when it leaves (null, null).</summary>
    public event Action<object?, FrameworkElement?>? Hovered;

    /// <summary>Replaces the items; the selection is cleared.</summary>
    public void Show(IEnumerable<object> items)
    {
        _grid.SelectedIndex = -1;
        _grid.Items.Clear();
        _items.Clear();
        foreach (object item in items)
        {
            _items.Add(item);
            _grid.Items.Add(Tile(item));
        }
    }

    /// <summary>Selects the first item that matches, returning its index (-1 when none does).</summary>
    public int Select(Func<object, bool> match)
    {
        int index = _items.FindIndex(i => match(i));
        SelectedIndex = index;
        return index;
    }

    private FrameworkElement Tile(object item)
    {
        (string name, string detail, string glyph) = Describe(item);
        var tile = new StackPanel { Width = 112, Padding = new Thickness(4), Spacing = 2 };
        tile.Children.Add(new FontIcon { Glyph = glyph, FontSize = 28, Margin = new Thickness(0, 6, 0, 4) });
        tile.Children.Add(new TextBlock
        {
            Text = name, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12
        });
        if (detail.Length > 0)
            tile.Children.Add(new TextBlock
            {
                Text = detail, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 10,
                TextAlignment = TextAlignment.Center, Opacity = 0.7
            });
        ToolTipService.SetToolTip(tile, detail.Length > 0 ? name + "\n" + detail : name);
        tile.PointerEntered += (_, _) => Hovered?.Invoke(item, tile);
        tile.PointerExited += (_, _) => Hovered?.Invoke(null, null);
        return tile;
    }
}
