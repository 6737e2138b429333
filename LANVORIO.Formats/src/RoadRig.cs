using System;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

/// <summary>
/// Recognised road-mesh bone rigs, told apart by their bone names and rest-pose constants. Pieces: RoadBone_i sits at
/// (0, -spacing*i, 0). Cables: joint_i along -X with an offset that grows with the bone's local X (a leaning spline).
/// </summary>
/// <param name="Bones">Number of bones.</param>
/// <param name="Spacing">Pieces: distance between neighbouring bones (m). Cables: the lean, the bone offset per index
/// relative to the cable's half length.</param>
public sealed record RoadRig(int Bones, float Spacing)
{
    /// <summary>Whether this is a cable rig.</summary>
    public bool Cable { get; init; }

    /// <summary>Cable thickness, as the mesh itself measures it; 1 for road pieces.</summary>
    public float Thickness { get; init; } = 1f;

    /// <summary>Length swept along Y.</summary>
    public float Length => Spacing * (Bones - 1);

    /// <summary>Recognises a road rig; null for anything else.</summary>
    public static RoadRig? Of(CMesh mesh)
    {
        int count = mesh.BoneNames.Count;
        if (count < 2 || mesh.BoneRigMatrices.Count != count)
            return null;
        return RoadPieceRig(mesh, count) ?? CableRig(mesh, count);
    }

    /// <summary>Road pieces: one bone per spacing, bone i at (0, -spacing*i, 0).</summary>
    private static RoadRig? RoadPieceRig(CMesh mesh, int count)
    {
        // Bone 1 sits at (0, -spacing, 0), so the negated Y of its translation gives the spacing;
        // bone 0 is not used because it sits at the origin.
        float spacing = -(float)mesh.BoneRigMatrices[1].W.Y;
        // Written as a negated comparison so that a NaN spacing is rejected too.
        if (!(spacing > 0.1f))
            return null;
        for (int i = 0; i < count; i++)
        {
            // Pieces must be named RoadBone0, RoadBone1 and so on, in order.
            if (mesh.BoneNames[i].ToString() != "RoadBone" + i)
                return null;
            var t = mesh.BoneRigMatrices[i].W;
            // Each bone may sit within 2 cm of its ideal spot on every axis.
            if (Math.Abs(-(float)t.Y - spacing * i) > 0.02f || Math.Abs((float)t.X) > 0.02f || Math.Abs((float)t.Z) > 0.02f)
                return null;
        }
        return new RoadRig(count, spacing);
    }


    /// <summary>Cable: joint_i local along -X whose offset (relative to the half length) leans out as the
    /// bone index grows; rolls stay upright and spans stay equal.</summary>
    private static RoadRig? CableRig(CMesh mesh, int count)
    {
        // The X.X entry of bone 0 is negative for a cable; its magnitude becomes the reported
        // thickness.
        float halfLength = (float)mesh.BoneRigMatrices[0].X.X;
        if (!(halfLength < -0.1f))
            return null;
        // With bone 1 at offset lean*1, lean equals its X translation divided by halfLength, so
        // both are negative and lean comes out positive.
        float lean = (float)mesh.BoneRigMatrices[1].W.X / halfLength;
        if (!(lean > 0.1f))
            return null;
        for (int i = 0; i < count; i++)
        {
            // Cable names are one-based (joint1 for bone 0), unlike road pieces.
            if (mesh.BoneNames[i].ToString() != "joint" + (i + 1))
                return null;
            var m = mesh.BoneRigMatrices[i];
            if (Math.Abs((float)m.X.X - halfLength) > 0.001f ||
                Math.Abs((float)m.W.X / halfLength - lean * i) > 0.02f * lean ||
                Math.Abs((float)m.W.Y) > 0.02f || Math.Abs((float)m.W.Z) > 0.02f)
                return null;
            // Y.Z and Z.Y must equal -halfLength and Y.Y and Z.Z must be zero, which keeps every
            // roll upright.
            if (Math.Abs((float)m.Y.Z + halfLength) > 0.001f || Math.Abs((float)m.Z.Y + halfLength) > 0.001f ||
                Math.Abs((float)m.Y.Y) > 0.001f || Math.Abs((float)m.Z.Z) > 0.001f)
                return null;
        }
        return new RoadRig(count, lean) { Cable = true, Thickness = -halfLength };
    }
}
