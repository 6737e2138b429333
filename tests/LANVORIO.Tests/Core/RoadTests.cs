/*
 * Checks road-spline sampling and the bending of a flat strip template along frames, for roads and
 * for hanging cables. Strip builds the template and Frame builds translation-only frames; each
 * bending test maps the deformed vertices back to game coordinates with Coordinates.ViewToGame
 * before checking heights, ends and width.
 */
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class RoadTests
{
    /// <summary>A flat strip 10 long along view X with a vertex row every 2.5, as a road or cable
    /// template.</summary>
    static MeshAsset Strip(string path)
    {
        var vertices = new List<MeshVertex>();
        var indices = new List<uint>();
        // Five rows at x 0, 2.5, 5, 7.5 and 10, each with two vertices half a metre either side
        // along z, giving 10 vertices.
        for (int i = 0; i <= 4; i++)
        {
            vertices.Add(new(new(i * 2.5f, 0, -0.5f), Vector3.UnitY));
            vertices.Add(new(new(i * 2.5f, 0, 0.5f), Vector3.UnitY));
            // Each row after the first closes a quad with the one before: for i = 1, a = 0 gives
            // triangles (0,1,2) and (1,3,2), so four quads make 8 triangles and 24 indices.
            if (i > 0) { uint a = (uint)(i * 2 - 2); indices.AddRange([a, a + 1, a + 2, a + 1, a + 3, a + 2]); }
        }
        return new MeshAsset(path, "strip", [new MeshPart("strip", 1, [.. vertices], [.. indices])],
            Bounds3.From(vertices.Select(v => v.Position)), "test");
    }

    /// <summary>
    /// With no rotation, the first row of the frame is game X and the third is game Z, which the
    /// bending test takes as the side and the up.
    /// </summary>
    static Matrix4x4 Frame(float x, float y, float z) => Matrix4x4.CreateTranslation(x, y, z);

    [Fact]
    public void SplineSamplesPassThroughThePointsAtTheStep()
    {
        var samples = RoadSpline.Sample([new(0, 0, 0), new(10, 0, 0), new(10, 10, 0)], 1f);
        Assert.Equal(new Vector3(0, 0, 0), samples[0]);
        Assert.Equal(new Vector3(10, 10, 0), samples[^1]);
        Assert.Contains(new Vector3(10, 0, 0), samples);
        // The path is 10 + 10 long, so a step of 1 gives 20 intervals and 21 samples; the range
        // check lets the spacing stray from the step.
        Assert.Equal(21, samples.Length);
        Assert.All(samples.Zip(samples.Skip(1)), pair => Assert.InRange(Vector3.Distance(pair.First, pair.Second), 0.5f, 1.6f));
    }

    [Fact]
    public void BendingLaysTheTemplateAlongTheFrames()
    {
        // Frames run along game Y: their first row is the road's side, the third its up.
        var bent = RoadBending.Deform(Strip(@"base\road\piece.mesh"), [Frame(0, 100, 5), Frame(0, 110, 5), Frame(0, 120, 5)], "bent");
        var points = bent.Parts[0].Vertices.Select(v => Coordinates.ViewToGame(v.Position)).ToArray();
        // The template's start lands on the first frame, its end on the last, its width across.
        Assert.Equal(100f, points.Min(p => p.Y), 3);
        Assert.Equal(120f, points.Max(p => p.Y), 3);
        // Every vertex sits at the frames' height of 5, and the strip's ±0.5 across becomes game X
        // ±0.5.
        Assert.All(points, p => { Assert.Equal(5f, p.Z, 3); Assert.Equal(0.5f, MathF.Abs(p.X), 3); });
        Assert.Throws<ArgumentException>(() => RoadBending.Deform(Strip("piece.mesh"), [], "bent"));
    }

    [Fact]
    public void CableHangsAlongItsFramesAndSagScalesTheDrop()
    {
        string path = @"base\environment\cables\power_cable_a.mesh";
        Assert.True(CableBending.IsCable(path));
        Assert.False(CableBending.IsCable(@"base\road\br_01b_05m.mesh"));
        // The ends are at height 10 and the middle is 2 lower, spanning 20 along game X, twice the
        // template's length of 10.
        Matrix4x4[] frames = [Frame(0, 0, 10), Frame(10, 0, 8), Frame(20, 0, 10)];
        var hung = CableBending.Deform(Strip(path), frames, "cable");
        var points = hung.Parts[0].Vertices.Select(v => Coordinates.ViewToGame(v.Position)).ToArray();
        Assert.Equal(0f, points.Min(p => p.X), 3);
        Assert.Equal(20f, points.Max(p => p.X), 3);
        // The middle row sits at the middle frame, the ends at theirs.
        Assert.Equal(8f, points.Where(p => MathF.Abs(p.X - 10) < 0.01f).Average(p => p.Z), 3);
        Assert.Equal(10f, points.Where(p => p.X < 0.01f).Average(p => p.Z), 3);
        // With sag 0, every vertex stays at the ends' height of 10 and ignores the middle frame's
        // drop.
        var taut = CableBending.Deform(Strip(path), frames, "cable", sag: 0f);
        Assert.All(taut.Parts[0].Vertices, v => Assert.Equal(10f, Coordinates.ViewToGame(v.Position).Z, 3));
        Assert.Throws<ArgumentException>(() => CableBending.Deform(Strip(path), [frames[0]], "cable"));
    }
}
