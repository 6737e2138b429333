// Stand-in for the program's Dear ImGui overlay renderer (LANVORIO.Render.ImGuiRenderer), which
// draws the viewport's ImGui overlay over the scene. It has no device: it keeps its own ImGui
// context (CPU only), builds each frame's draw lists the overlay hands it, and reports how many
// vertices the frame held instead of drawing them.
using System.Numerics;
using ImGuiNET;

namespace LANVORIO.Render;

public sealed class ImGuiRenderer : IDisposable
{
    /// <summary>The interface language's code.</summary>
    public static string Script { get; set; } = "";

    readonly IntPtr _context;

    public ImGuiRenderer()
    {
        _context = ImGui.CreateContext();
        ImGui.SetCurrentContext(_context);
        // The font atlas has to be built before the first frame; with no device it stays in memory.
        var fonts = ImGui.GetIO().Fonts;
        fonts.AddFontDefault();
        fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
    }

    /// <summary>Opens a frame of <paramref name="size"/> pixels and returns the list the overlay draws into.</summary>
    public ImDrawListPtr NewFrame(Vector2 size, float seconds)
    {
        ImGui.SetCurrentContext(_context);
        var io = ImGui.GetIO();
        io.DisplaySize = Vector2.Max(size, Vector2.One);
        // ImGui refuses a zero step.
        io.DeltaTime = MathF.Max(seconds, 1e-4f);
        ImGui.NewFrame();
        return ImGui.GetForegroundDrawList();
    }

    /// <summary>Closes the frame and returns how many vertices its draw lists hold.</summary>
    public int Render()
    {
        ImGui.SetCurrentContext(_context);
        ImGui.Render();
        return ImGui.GetDrawData().TotalVtxCount;
    }

    public void Dispose() => ImGui.DestroyContext(_context);
}
