/*
 * Wraps one effect-related asset path, deriving its name, its folder and a glyph that tells
 * ".effect" files apart from other files.
 */
namespace LANVORIO.Studio;

/// <summary>Effect-related asset listed in the library.</summary>
public sealed class LibraryEffectItem
{
	public LibraryEffectItem(string path)
	{
		Path   = path;
		// The extension test ignores case, so ".EFFECT" also counts as an effect.
		IsEffect = path.EndsWith(".effect", StringComparison.OrdinalIgnoreCase);
		Name   = System.IO.Path.GetFileNameWithoutExtension(path);
		Folder = System.IO.Path.GetDirectoryName(path) ?? "";
	}

	public string Path { get; }
	public bool   IsEffect { get; }
	public string Name { get; }
	public string Folder { get; }
	public string Glyph => IsEffect ? "\uE945" : "\uE9CA";
}
