using System.Text.Json;
using SharpGLTF.Schema2;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>One cooked file: its path and its bytes.</summary>
public sealed record CookedFile(string Path, byte[] Bytes);
