/*
 * Holds the bindable view model for one catalog card. The constructor fixes its identity, its
 * display strings and precomputed lowercase search keys. The settable Thumbnail, NoPreview and
 * IsFavorite properties each raise change notifications for the computed properties that depend on
 * them, so the bound glyphs, texts, brushes and visibilities refresh together.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using LANVORIO.Formats;
using WinUI = Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LANVORIO.Studio;

public sealed partial class LibraryItem : INotifyPropertyChanged
{
    /// <summary>Ids like Meta_0265889473: internal camera/marker entities with a meaningless name.</summary>
    internal bool IsGenerated { get; }

    public LibraryItem(ArchiveResource resource, bool entity, string category)
    {
        Resource = resource;
        IsEntity = entity;
        Category = category;
        Name = Path.GetFileNameWithoutExtension(resource.Path);
        var folder = Path.GetDirectoryName(resource.Path) ?? "";
        // Strips a leading "base\" of 5 characters from the display folder, so
        // "base\furniture\chairs" becomes "furniture\chairs". Other roots such as "ep1\" are kept.
        Folder = folder.StartsWith("base\\", StringComparison.OrdinalIgnoreCase) ? folder[5..] : folder;
        // These lowercase copies let Search compare tokens ordinally without lowercasing again for
        // each query.
        SearchName = Name.ToLowerInvariant();
        SearchFolder = Folder.ToLowerInvariant();
        // A name counts as generated when it contains seven or more consecutive digits anywhere in
        // it.
        IsGenerated = GeneratedName().IsMatch(Name);
    }

    public ArchiveResource Resource { get; }
    public bool IsEntity { get; }
    public string Category { get; }

    public string Name { get; init; } = "";
    public WinUI.Visibility BadgeVisibility { get; init; }
    public string Folder { get; }
    internal string SearchName { get; }
    internal string SearchFolder { get; }

    public string Key => Resource.Path;
    public string KindLabel => IsEntity ? Loc.T("ENTITY") : Loc.T("PROP");
    public string CategoryLabel => Loc.T(Category);
    public string Detail => $"{CategoryLabel} · {Folder}";

    private ImageSource? _thumbnail;
    /// <summary>Generated preview; null = show the glyph placeholder (XAML binds it reversed).</summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        // Also notifies PlaceholderVisibility, since it is derived from the thumbnail being null.
        set { if (ReferenceEquals(_thumbnail, value)) return; _thumbnail = value; Changed(); Changed(nameof(PlaceholderVisibility)); }
    }
    public WinUI.Visibility PlaceholderVisibility => _thumbnail is null ? WinUI.Visibility.Visible : WinUI.Visibility.Collapsed;

    private bool _noPreview;
    /// <summary>Settled without an image: no geometry (vehicles, decals) or still broken.</summary>
    public bool NoPreview
    {
        get => _noPreview;
        // Raises notifications for the placeholder glyph and text, because both depend on this
        // flag.
        set { if (_noPreview == value) return; _noPreview = value; Changed(); Changed(nameof(PlaceholderGlyph)); Changed(nameof(PlaceholderText)); }
    }
    public string PlaceholderGlyph => _noPreview ? "\uE7BA" : IsEntity ? "\uEC26" : "\uF158";
    public string PlaceholderText => _noPreview ? Loc.T("No visual") : "";

    private static Brush? s_propBrush, s_entityBrush;
    /// <summary>
    /// The two brushes are created on first use and shared by all items.
    /// </summary>
    public Brush KindBrush => IsEntity
        ? s_entityBrush ??= new SolidColorBrush(Color.FromArgb(230, 107, 79, 163))
        : s_propBrush ??= new SolidColorBrush(Color.FromArgb(230, 43, 95, 158));

    private bool _favorite;
    public bool IsFavorite { get => _favorite; set { if (_favorite == value) return; _favorite = value; Changed(); Changed(nameof(StarGlyph)); Changed(nameof(StarBrush)); } }
    public string StarGlyph => _favorite ? "\uE735" : "\uE734";
    /// <summary>
    /// Needs "AccentBrush" and "TextTertiaryBrush" among the application resources. It is read on
    /// each access, so it follows whatever those resources hold.
    /// </summary>
    public Brush StarBrush => (Brush)WinUI.Application.Current.Resources[_favorite ? "AccentBrush" : "TextTertiaryBrush"];

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    [GeneratedRegex(@"\d{7,}")]
    private static partial Regex GeneratedName();
}
