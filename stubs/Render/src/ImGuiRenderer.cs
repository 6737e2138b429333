// Stand-in for the program's Dear ImGui overlay renderer (LANVORIO.Render.ImGuiRenderer): only
// the script setting the app hands it, which picks the font's glyph ranges.
namespace LANVORIO.Render;

public static class ImGuiRenderer
{
    /// <summary>The interface language's code.</summary>
    public static string Script { get; set; } = "";
}
