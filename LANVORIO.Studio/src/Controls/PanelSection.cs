using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

/// <summary>A collapsible sidebar section: a header with its actions over its children; the collapsed state is kept in the settings.</summary>
public sealed partial class PanelSection : UserControl
{
    /// <summary>The settings whose CollapsedSections every section reads and writes; the main window sets it before it builds its tree.</summary>
    internal static StudioSettings? Store { get; set; }

    private readonly TextBlock _title = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly FontIcon _chevron = new() { Glyph = "\uE70D", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentPresenter _actions = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(0, 6, 0, 4) };
    private string? _key;

    public PanelSection()
    {
        var toggle = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _chevron, _title } },
        };
        toggle.Click += (_, _) => IsExpanded = !IsExpanded;
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        header.Children.Add(toggle);
        Grid.SetColumn(_actions, 1);
        header.Children.Add(_actions);
        Content = new StackPanel { Children = { header, _body } };
    }

    /// <summary>The section's title. The first one given (in English) also names the section in the settings.</summary>
    public string Header
    {
        get => _title.Text;
        set
        {
            _title.Text = value;
            if (_key is null)
            {
                _key = Loc.Original(value);
                Apply(Store?.CollapsedSections.Contains(_key) != true);
            }
        }
    }

    /// <summary>Buttons shown at the header's right, beside the title.</summary>
    public UIElement? HeaderActions
    {
        get => _actions.Content as UIElement;
        set => _actions.Content = value;
    }

    /// <summary>The section's content, shown while it is expanded.</summary>
    public UIElementCollection Children => _body.Children;

    /// <summary>Whether the children show; changing it records the section in the settings' CollapsedSections.</summary>
    public bool IsExpanded
    {
        get => _body.Visibility == Visibility.Visible;
        set
        {
            if (value == IsExpanded)
                return;
            Apply(value);
            if (Store is null || _key is null)
                return;
            if (value) Store.CollapsedSections.Remove(_key);
            else if (!Store.CollapsedSections.Contains(_key)) Store.CollapsedSections.Add(_key);
            Store.Save();
        }
    }

    private void Apply(bool expanded)
    {
        _body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        _chevron.Glyph = expanded ? "\uE70D" : "\uE76C";
    }
}
