namespace LANVORIO.Export;

/// <summary>One file of a package: its relative path, SHA-256 and size in bytes.</summary>
public sealed record PackageFile(string RelativePath, string Sha256, long Bytes);
