using LANVORIO.Core;

namespace LANVORIO.Studio.Viewport;

/// <summary>What the studio knows about a collaborator — enough to tell them apart without a click.</summary>
internal sealed record CollabPeer(string Id, string Name, System.Numerics.Vector4 Color,
    System.Numerics.Vector3? Eye, System.Numerics.Vector3 Forward, IReadOnlyList<Bounds3> Selection,
    string Tool, bool Viewer);
