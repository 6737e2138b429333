using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Tests.GameInstall;
using SharpGLTF.Schema2;
using WolvenKit.RED4.Types;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Xunit;

namespace LANVORIO.Tests.Formats;

/// <summary>Each Formats job on data the test writes through the project's own writers.</summary>
public sealed class FormatsJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lanvorio-formats-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The test install's index with the expansion, where the tests pack the archives they read back
    /// (the install's own tests open it without).</summary>
    private static async Task<GameArchiveIndex> OpenAsync()
    {
        var index = new GameArchiveIndex(TestGame.Directory, includeExpansion: true);
        await index.BuildAsync();
        return index;
    }

    private static string Expansion(string name) =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(TestGame.Directory, "archive", "pc", "ep1")).FullName, $"ep1_{name}.archive");

    /// <summary>The static game mesh the mesh cooker starts from, at the path it looks for first; the test install
    /// holds none.</summary>
    private static readonly Lazy<Task> CookTemplate = new(async () =>
    {
        using var game = await OpenAsync();
        var mesh = new CMesh { RenderResourceBlob = new CHandle<IRenderResourceBlob>(new rendRenderMeshBlob()) };
        await game.PackFilesAsync([new CookedFile(@"base\environment\decoration\misc\paper\magazine\magazine_a.mesh", CustomCr2w.Write(mesh))],
            Directory.CreateTempSubdirectory("lanvorio-template-").FullName, Expansion("template"));
    });

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>A one-metre square from a small glTF, imported into a custom mesh library.</summary>
    private async Task<(CustomMeshLibrary Library, CustomMeshInfo Info)> ImportSquare()
    {
        await CookTemplate.Value;
        var model = ModelRoot.CreateModel();
        var mesh = model.CreateMesh("square");
        mesh.CreatePrimitive()
            .WithVertexAccessor("POSITION", new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) })
            .WithIndicesAccessor(PrimitiveType.TRIANGLES, new[] { 0, 1, 2, 0, 2, 3 });
        model.UseScene(0).CreateNode("square").Mesh = mesh;
        var source = Path.Combine(Folder("model"), "square.glb");
        model.SaveGLB(source);
        var library = new CustomMeshLibrary(Folder("meshes"));
        return (library, library.Import(library.Prepare(source), "square", new CustomImportSettings()));
    }

    private static bool Near(PlacementTransform a, PlacementTransform b) =>
        Vector3.Distance(a.Position, b.Position) < 1e-4f && Vector3.Distance(a.Scale, b.Scale) < 1e-4f && MathF.Abs(Quaternion.Dot(a.Rotation, b.Rotation)) > 0.9999f;

    [Fact]
    public async Task ImportedMeshIsCookedAndReadBack()
    {
        var (library, info) = await ImportSquare();
        using (var game = await OpenAsync())
            await game.PackFilesAsync(library.Cook(info, game), Folder("raw"), Expansion("mesh"));

        using var index = await OpenAsync();
        var mesh = await index.LoadMeshAsync(info.Hash);

        var part = Assert.Single(mesh.Parts);
        Assert.Equal(6, part.Indices.Length);
        var shown = library.LoadMesh(info.Hash, 0, default);
        Assert.Equal(shown.Bounds, mesh.Bounds);
        Assert.Equal(shown.Parts[0].Vertices.Select(v => v.Position).ToHashSet(), part.Vertices.Select(v => v.Position).ToHashSet());
    }

    [Fact]
    public async Task AuthoredSectorIsReadBackWithItsPlacements()
    {
        var project = Guid.NewGuid();
        var (library, info) = await ImportSquare();
        var mesh = new MeshReference(info.Hash, info.MeshPath);
        AuthoredPlacement[] objects =
        [
            new("a", "Square A", mesh, new PlacementTransform(new Vector3(10, 20, 5), Quaternion.Identity, Vector3.One)),
            new("b", "Square B", mesh, new PlacementTransform(new Vector3(-4, 8, 1), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 1), new Vector3(2))),
        ];
        using (var game = await OpenAsync())
            await game.PackAuthoredWorldAsync(project, objects, new Dictionary<ulong, ExportMeshInfo>(), Folder("raw"), Expansion("sector"),
                customFiles: library.Cook(info, game));

        using var index = await OpenAsync();
        var sector = await index.LoadSectorAsync(GameArchiveIndex.ResourceHash(WorldResourceWriter.Namespace(project) + @"\world\authored.streamingsector"));

        Assert.Equal(["Square A", "Square B"], sector.Placements.Select(p => p.Name));
        Assert.All(sector.Placements, p => Assert.Equal((mesh.Hash, PlacementSupport.StaticMesh), (p.Mesh!.Hash, p.Support)));
        Assert.Equal(objects.Select(o => o.Transform), sector.Placements.Select(p => p.Transform), Near);
    }
}
