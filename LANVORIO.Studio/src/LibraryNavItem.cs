using System.ComponentModel;

namespace LANVORIO.Studio;

/// <summary>Navigation tree item: folders, categories and special sections.</summary>
public sealed class LibraryNavItem : INotifyPropertyChanged
{
    public LibraryNavItem(string kind, string title, string glyph, string? value = null) { Kind = kind; Title = title; Glyph = glyph; Value = value; }
    /// <summary>Section kind, e.g. Category, Folder, AllFavorites.</summary>
    public string Kind { get; }
    public string Title { get; }
    public string Glyph { get; }
    /// <summary>Kind-specific identifier (category or folder name).</summary>
    public string? Value { get; }
    private int _count;
    /// <summary>
    /// Only CountText is raised, and on every set, even when the value is unchanged.
    /// </summary>
    public int Count { get => _count; set { _count = value; PropertyChanged?.Invoke(this, new(nameof(CountText))); } }
    /// <summary>
    /// Zero or negative shows nothing. N0 follows the current culture, so 12345 shows as "12,345"
    /// in English.
    /// </summary>
    public string CountText => _count > 0 ? _count.ToString("N0") : "";
    /// <summary>Only folders and the favorites section accept drops.</summary>
    public bool CanDrop => Kind is "Folder" or "AllFavorites";
    public event PropertyChangedEventHandler? PropertyChanged;
}
