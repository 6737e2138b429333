using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using WolvenKit.RED4.Types;
using LANVORIO.Core.Terrain;
using WolvenKit.RED4.Archive.Buffer;

namespace LANVORIO.Formats.Terrain;

/// <summary>
/// One decoded terrain collision node with its placement, transform, scales and materials.
/// </summary>
public sealed record TerrainCollision(
    ulong SectorHash, string SectorPath, int Placement, int NodeIndex,
    Vector3 NodePosition, Vector3 ActorPosition, Quaternion ActorOrientation,
    float RowScale, float ColumnScale, float HeightScale,
    string[] Materials, byte[] MaterialIndices, PhysxHeightField Field)
{
    /// <summary>Collision node count of the sector.</summary>
    public int ExpectedNodes { get; init; }

    public worldTerrainCollisionNode? Node { get; init; }

    /// <summary>True when the actor orientation is (x=y=z=w=0.5), which maps the field's columns to world X, its rows
    /// to world Y and its heights to world Z; publishing only ColumnScale/RowScale is sound exactly then.</summary>
    public bool Standard => MathF.Abs(ActorOrientation.X - 0.5f) < 0.001f
                         && MathF.Abs(ActorOrientation.Y - 0.5f) < 0.001f
                         && MathF.Abs(ActorOrientation.Z - 0.5f) < 0.001f
                         && MathF.Abs(ActorOrientation.W - 0.5f) < 0.001f;

    /// <summary>World-space height at a world XY, bilinear over the field. null outside the field's XY footprint.</summary>
    public float? HeightAt(float x, float y)
    {
        // Grid coordinates relative to the actor origin; only valid when Standard holds, since
        // orientation is otherwise ignored.
        float cx = (x - ActorPosition.X) / ColumnScale;
        float cy = (y - ActorPosition.Y) / RowScale;
        // The far edge is inclusive, so a point exactly on the last row or column still samples.
        if (cx < 0 || cy < 0 || cx > Field.Columns - 1 || cy > Field.Rows - 1)
            return null;
        // Clamping to Columns - 2 / Rows - 2 keeps c0 + 1 and r0 + 1 inside the grid when the
        // point lies on the far edge; e.g. cx = 7 on an 8-column field gives c0 = 6, fx = 1.
        int c0 = Math.Min((int)cx, Field.Columns - 2), r0 = Math.Min((int)cy, Field.Rows - 2);
        float fx = cx - c0, fy = cy - r0;
        float h00 = Field.Heights[Field.Index(r0, c0)], h10 = Field.Heights[Field.Index(r0, c0 + 1)];
        float h01 = Field.Heights[Field.Index(r0 + 1, c0)], h11 = Field.Heights[Field.Index(r0 + 1, c0 + 1)];
        // Bilinear blend: interpolate along columns on both rows, then between the rows by fy.
        float h = (h00 * (1 - fx) + h10 * fx) * (1 - fy) + (h01 * (1 - fx) + h11 * fx) * fy;
        // Heights are scaled into world units and offset by the actor's Z.
        return ActorPosition.Z + h * HeightScale;
    }

    /// <summary>World XY of grid point (row, column) - the exact inverse of <see cref="HeightAt"/>'s lookup. Only
    /// meaningful while <see cref="Standard"/> holds.</summary>
    public Vector2 SamplePosition(int row, int column) =>
        new(ActorPosition.X + column * ColumnScale, ActorPosition.Y + row * RowScale);
}

public static class TerrainCollisionReader
{
    /// <summary>Decodes one live collision node's embedded PhysX HeightField; null if its geometry buffer is empty.</summary>
    public static TerrainCollision? FromNode(ulong sectorHash, string sectorPath, int placement,
        worldNodeData setup, worldTerrainCollisionNode node)
    {
        byte[] payload = node.HeightfieldGeometry.Buffer.GetBytes();
        // An empty geometry buffer yields no collision rather than a parse failure.
        if (payload.Length == 0)
            return null;
        var t = node.ActorTransform;
        Vector3 nodePosition = new((float)setup.Position.X, (float)setup.Position.Y, (float)setup.Position.Z);
        return new TerrainCollision(
            sectorHash, sectorPath, placement, setup.NodeIndex,
            nodePosition,
            new Vector3((float)t.Position.X, (float)t.Position.Y, (float)t.Position.Z),
            new Quaternion((float)t.Orientation.I, (float)t.Orientation.J, (float)t.Orientation.K, (float)t.Orientation.R),
            (float)node.RowScale, (float)node.ColumnScale, (float)node.HeightScale,
            node.Materials.Select(m => m.ToString() ?? "").ToArray(),
            node.MaterialIndices.Select(i => (byte)i).ToArray(),
            PhysxHeightField.Parse(payload));
    }
}
