using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>One physics primitive of a collision actor, in the actor's local frame. Size holds the
/// half-extents (a sphere's radius in X; a capsule's radius in X and half-height in Z).</summary>
public sealed record CollisionShape(CollisionShapeKind Kind, Vector3 Position, Quaternion Rotation, Vector3 Size)
{
    /// <summary>The physics preset, such as "World Static".</summary>
    public string Preset { get; init; } = "World Static";

    /// <summary>The physics material, such as "concrete.physmat".</summary>
    public string Material { get; init; } = "default.physmat";

    /// <summary>The cooked mesh of a convex or triangle-mesh shape, by its hash; 0 for a primitive.</summary>
    public ulong MeshHash { get; init; }

    public Vector3 HalfExtents => Size;

    public bool IsMesh => Kind is CollisionShapeKind.ConvexMesh or CollisionShapeKind.TriangleMesh;

    public static CollisionShape Box(Vector3 halfExtents, Vector3 position) =>
        new(CollisionShapeKind.Box, position, Quaternion.Identity, halfExtents);
}

/// <summary>A collision actor the project authors, which may be attached to an object.</summary>
public sealed record AuthoredCollision(string Id, string Name, PlacementTransform Transform, ImmutableArray<CollisionShape> Shapes)
{
    /// <summary>The sector whose cooked meshes the mesh shapes name; 0 when none is needed.</summary>
    public ulong CookedSector { get; init; }

    /// <summary>The object this collision belongs to, or null for a free-standing one.</summary>
    public string? AttachedTo { get; init; }

    /// <summary>The original collision actors this one stands in for.</summary>
    public ImmutableArray<string> Replaces { get; init; } = ImmutableArray<string>.Empty;

    public static string NewId() => "c:" + Guid.NewGuid().ToString("N");

    /// <summary>Checks the id, the shapes and the transform.</summary>
    public AuthoredCollision Validated()
    {
        if (string.IsNullOrWhiteSpace(Id)) throw new InvalidDataException("A collision needs an id.");
        if (Shapes.IsDefaultOrEmpty) throw new InvalidDataException($"Collision {Name} has no shape.");
        foreach (var shape in Shapes)
            if (!float.IsFinite(shape.Position.Length()) || !float.IsFinite(shape.Size.Length()) || shape.Size.X < 0 || shape.Size.Y < 0 || shape.Size.Z < 0)
                throw new InvalidDataException($"Collision {Name} has a shape with a bad size or position.");
        return this with { Transform = Transform.Validated() };
    }
}
