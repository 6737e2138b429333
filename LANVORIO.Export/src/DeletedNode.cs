namespace LANVORIO.Export;

/// <summary>A deleted node: its link reference and a count.</summary>
public sealed record DeletedNode(ulong LinkRef, int Count);
