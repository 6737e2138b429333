using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace LANVORIO.Studio;

// The part the XAML compiler generates from App.xaml, written in its style: the XAML compiler runs only on
// Windows. The application's resources are built in code: the WinUI control styles (XamlControlsResources) and
// the brushes, styles and fonts that the code looks up by name.
#nullable disable
public partial class App : IXamlMetadataProvider
{
    private bool _contentLoaded;
    private XamlControlsXamlMetaDataProvider _provider;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        RequestedTheme = ApplicationTheme.Dark;

        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(new XamlControlsResources());

        resources["AccentBrush"] = Solid(255, 76, 194, 255);
        resources["AccentSoftBrush"] = Solid(56, 76, 194, 255);
        resources["DangerBrush"] = Solid(255, 255, 99, 99);
        resources["DangerSoftBrush"] = Solid(56, 255, 99, 99);
        resources["SuccessBrush"] = Solid(255, 108, 203, 95);
        resources["WarningBrush"] = Solid(255, 252, 185, 0);
        resources["TextSecondaryBrush"] = Solid(200, 255, 255, 255);
        resources["TextTertiaryBrush"] = Solid(139, 255, 255, 255);
        resources["TileBackgroundBrush"] = Solid(255, 39, 43, 54);

        resources["MonoFont"] = new FontFamily("Cascadia Mono, Consolas");
        resources["IconFont"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        resources["CaptionStyle"] = Text(12, "TextSecondaryBrush", resources);
        resources["HintStyle"] = Text(12, "TextTertiaryBrush", resources);
        resources["SubtleButtonStyle"] = Button(new Thickness(8, 4, 8, 4));
        resources["IconButtonStyle"] = Button(new Thickness(6));
        resources["ToolbarButtonStyle"] = new Style(typeof(ButtonBase))
        {
            Setters =
            {
                new Setter(FrameworkElement.WidthProperty, 36d),
                new Setter(FrameworkElement.HeightProperty, 36d),
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                new Setter(Control.BackgroundProperty, Solid(0, 0, 0, 0)),
            },
        };
        Resources = resources;
    }

    private static SolidColorBrush Solid(byte a, byte r, byte g, byte b) => new(Windows.UI.Color.FromArgb(a, r, g, b));

    private static Style Text(double size, string brush, ResourceDictionary resources) => new(typeof(TextBlock))
    {
        Setters =
        {
            new Setter(TextBlock.FontSizeProperty, size),
            new Setter(TextBlock.ForegroundProperty, resources[brush]),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
        },
    };

    /// <summary>A borderless, transparent button (or toggle button) that shows its background only under the pointer.</summary>
    private static Style Button(Thickness padding) => new(typeof(ButtonBase))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Solid(0, 0, 0, 0)),
            new Setter(Control.BorderThicknessProperty, new Thickness(0)),
            new Setter(Control.PaddingProperty, padding),
            new Setter(FrameworkElement.MinWidthProperty, 0d),
        },
    };

    private XamlControlsXamlMetaDataProvider Provider => _provider ??= new XamlControlsXamlMetaDataProvider();

    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();
}
