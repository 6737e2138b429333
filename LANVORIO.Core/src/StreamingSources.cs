namespace LANVORIO.Core;

/// <summary>Where a resource came from: its path hash and path, the archive that holds it, the
/// entry's SHA-1 and size. Unresolved when no archive holds it.</summary>
public sealed record ResourceProvenance(ulong Hash, string Path, string? Archive, string? EntrySha1, long SourceBytes)
{
    public bool Resolved => Archive is not null;
}

/// <summary>A streaming block's place in the world's block list and its content group
/// ("Base", "EP1", …).</summary>
public sealed record StreamingBlockIndex(int Index, string Group);

/// <summary>A quest or scene variant that switches one node range of a sector on or off; variants
/// chain to a parent variant (0 for none) under the same node reference.</summary>
public sealed record StreamingVariant(string Name, uint RangeIndex, bool EnabledByDefault, uint Id, uint ParentId, ulong NodeRef);
