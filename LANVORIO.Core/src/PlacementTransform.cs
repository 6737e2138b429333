/*
 * Stores a placement as position, rotation and scale in game axes, and builds
 * scale-rotate-translate matrices from it. View matrices wrap the game matrix in a fixed axis
 * change, which maps a game point (x, y, z) to view (x, z, -y). FromViewMatrix and FromGameMatrix
 * decompose a matrix back into this form, then pass the result through Validated and a shear
 * check. Apply and Local compose a parent with a child placement and undo that composition.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

public readonly record struct PlacementTransform(Vector3 Position, Quaternion Rotation, Vector3 Scale)
{
    // Rotation from game axes to view axes; its inverse is the transpose.
    private static readonly Matrix4x4 Basis = new(1,0,0,0, 0,0,-1,0, 0,1,0,0, 0,0,0,1);
    private static readonly Matrix4x4 InverseBasis = Matrix4x4.Transpose(Basis);

    public static PlacementTransform Identity => new(Vector3.Zero, Quaternion.Identity, Vector3.One);

    [JsonIgnore]
    public Matrix4x4 GameMatrix => Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation) * Matrix4x4.CreateTranslation(Position);
    [JsonIgnore]
    public Matrix4x4 ViewMatrix => InverseBasis * GameMatrix * Basis;
    // Collision boxes: the game matrix followed by the axis change only, without the
    // inverse basis that ViewMatrix applies on the left.
    [JsonIgnore]
    public Matrix4x4 BoxViewMatrix => GameMatrix * Basis;

    public PlacementTransform Validated()
    {
        static bool Finite(Vector3 v) => float.IsFinite(v.X)&&float.IsFinite(v.Y)&&float.IsFinite(v.Z);
        if (!Finite(Position)||!Finite(Scale)||!float.IsFinite(Rotation.LengthSquared())||Rotation.LengthSquared()<1e-10f)
            throw new InvalidDataException("Transform contains invalid values.");
        // Negative scale passes this check; only an axis whose magnitude is under 1e-5 is
        // rejected.
        if (MathF.Abs(Scale.X)<1e-5f||MathF.Abs(Scale.Y)<1e-5f||MathF.Abs(Scale.Z)<1e-5f)
            throw new InvalidDataException("Zero scale cannot be edited or exported.");
        return this with{Rotation=Quaternion.Normalize(Rotation)};
    }

    public static PlacementTransform FromViewMatrix(Matrix4x4 matrix)
    {
        // Basis times InverseBasis is the identity, so this undoes the conjugation that ViewMatrix
        // applies.
        var game = Basis*matrix*InverseBasis;
        if(!Matrix4x4.Decompose(game,out var scale,out var rotation,out var position))
            throw new InvalidDataException("The transform contains shear or cannot be decomposed.");
        var result = new PlacementTransform(position,rotation,scale).Validated();
        // Decompose does not always return false for shear. Verify that the matrix is
        // exactly the decomposed TRS.
        var check = result.GameMatrix;
        float[] expected={game.M11,game.M12,game.M13,game.M21,game.M22,game.M23,game.M31,game.M32,game.M33};
        float[] actual={check.M11,check.M12,check.M13,check.M21,check.M22,check.M23,check.M31,check.M32,check.M33};
        // Only the 3x3 rotation-scale block is compared, with a relative tolerance: an expected
        // entry of 10 allows 0.01, and entries below 1 allow 0.001.
        if(expected.Zip(actual).Any(v=>Math.Abs(v.First-v.Second)>1e-3f*Math.Max(1,Math.Abs(v.First))))
            throw new InvalidDataException("Sheared transforms are not supported.");
        return result;
    }

    /// <summary>
    /// Converting to view axes first lets game matrices reuse the same decomposition and shear
    /// check.
    /// </summary>
    public static PlacementTransform FromGameMatrix(Matrix4x4 game) => FromViewMatrix(InverseBasis*game*Basis);

    /// <summary>
    /// The child position is scaled per axis by this scale, rotated by this rotation, then offset
    /// by this position; the child rotation applies first, then this one.
    /// </summary>
    public PlacementTransform Apply(PlacementTransform local) => new(
        Position+Vector3.Transform(local.Position*Scale,Rotation),
        Quaternion.Concatenate(local.Rotation,Rotation),
        Scale*local.Scale);

    /// <summary>The local transform that <see cref="Apply"/> turns into <paramref name="world"/>.</summary>
    public PlacementTransform Local(PlacementTransform world)
    {
        var inverse = Quaternion.Inverse(Rotation);
        // Example: a parent at (1,0,0) with scale 2 and no rotation, given world position (5,0,0),
        // yields local position (2,0,0), and Apply maps it back to 1 + 2*2 = 5.
        return new(Vector3.Transform(world.Position - Position, inverse) / Scale, Quaternion.Concatenate(world.Rotation, inverse), world.Scale / Scale);
    }

    public Bounds3 TransformBounds(Bounds3 meshBounds)
    {
        // Bits 0, 1 and 2 of i choose max or min for X, Y and Z, so i=5 is (Max.X, Min.Y, Max.Z);
        // all eight corners pass through ViewMatrix.
        var matrix=ViewMatrix; return Bounds3.From(Enumerable.Range(0,8).Select(i=>Vector3.Transform(new(((i&1)==0)?meshBounds.Min.X:meshBounds.Max.X,((i&2)==0)?meshBounds.Min.Y:meshBounds.Max.Y,((i&4)==0)?meshBounds.Min.Z:meshBounds.Max.Z),matrix)));
    }
}
