namespace LANVORIO.Studio.Viewport;

/// <summary>
/// One segment of the radial menu: an action, or a category whose children unfold into the
/// outer ring. <see cref="Checked"/> lights the segment when it returns true.
/// </summary>
internal sealed record RadialItem(string Label, string Glyph, string Shortcut = "", Action? Run = null,
    IReadOnlyList<RadialItem>? Items = null, bool IsEnabled = true, Func<bool>? Checked = null)
{
    public IReadOnlyList<RadialItem> Children => Items ?? [];
    public bool HasChildren => Children.Count > 0;
}
