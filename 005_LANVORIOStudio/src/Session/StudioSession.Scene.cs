using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>What a scene object is, in lower case, as region queries and reports name it:
    /// an element's kind, or collision, occluder or mesh.</summary>
    public static string KindOf(ScenePlacement o) =>
        o.ElementProperties is { } element ? KindOf(element.Kind).ToString().ToLowerInvariant()
        : o.IsCollision ? "collision"
        : o.Occluder is not null ? "occluder"
        : "mesh";

    /// <summary>A cooked collision mesh of a game sector, as the archive holds it.</summary>
    private CollisionMeshData? Cooked(ulong sector, ulong hash) => Index?.CollisionMesh(sector, hash);
}
