using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace LANVORIO.Core.MeshEditing;

/// <summary>A replayable mesh edit recipe: an ordered list of operations
/// applied to a source mesh.</summary>
public sealed record MeshEditDefinition(string Id, string Name, MeshReference Source)
{
    /// <summary>Fingerprint of the source mesh this recipe was authored against.</summary>
    public string? SourceFingerprint { get; init; }

    /// <summary>Operations, in application order.</summary>
    public ImmutableArray<MeshEditOp> Ops { get; init; } = ImmutableArray<MeshEditOp>.Empty;

    /// <summary>Whether the operations apply to every LOD.</summary>
    public bool AllLods { get; init; }
}
