// Part of the game-install stand-in: a projected decal whose template hands down a parameter that only the template's
// base material sets.
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Types;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    /// <summary>A projected decal that sets nothing itself: its template sets its colour and leaves its tiling to the
    /// template's base material.</summary>
    public const string TiledDecalMaterial = @"base\environment\decals\tiles_a.mi";
    private const string ProjectedDecalTemplate = @"base\materials\decal_terrain_projected.mt";
    private const string ProjectedDecalBase = @"base\materials\decal_base.mi";

    private static IEnumerable<(string, byte[])> HandedDownMaterials()
    {
        yield return (TiledDecalMaterial, Cr2w(new CMaterialInstance { BaseMaterial = new(ProjectedDecalTemplate) }));
        yield return (ProjectedDecalTemplate, Cr2w(new RedPackage
        {
            Chunks = { new CMaterialInstance { BaseMaterial = new(ProjectedDecalBase), Values = { new CKeyValuePair("BaseColorScale", V4(0.5f, 0.5f, 0.5f)) } } },
        }));
        yield return (ProjectedDecalBase, Cr2w(new CMaterialInstance
        {
            Values = { new CKeyValuePair("BaseColorScale", V4(1, 1, 1)), new CKeyValuePair("MaterialTiling", (CFloat)4f) },
        }));
    }
}
