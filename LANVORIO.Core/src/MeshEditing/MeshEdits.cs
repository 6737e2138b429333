using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace LANVORIO.Core.MeshEditing;

/// <summary>
/// Legality for a mesh edit, and the addresses it works under.
/// An edit names its target by hash, and its result is a second mesh — a .mesh like
/// any other, content-addressed under a folder of its own.
/// </summary>
public static class MeshEdits
{
    /// <summary>An edit does not grow without bound.</summary>
    public const int MaxOps = 4096;
    public const int MaxIndices = 4_000_000;

    /// <summary>
    /// Where edited meshes live in the mirror, under the project's own root.
    /// </summary>
    public const string ExportRoot = @"lanvorio\meshedit\";

    /// <summary>
    /// A finite, bounded edit, or an exception that names what is wrong.
    /// </summary>
    public static void Validate(MeshEditDefinition edit, MeshReference mesh)
    {
        // The hash check runs first, so an edit made for another mesh is refused before any of its
        // operations are read.
        if (edit.Source.Hash != mesh.Hash) throw new InvalidDataException("A mesh edit belongs to another mesh.");
        var ops = OpsOf(edit);
        if (ops.Length > MaxOps) throw new InvalidDataException($"A mesh edit holds at most {MaxOps} operations.");
        // A long total, summed over every operation, so MaxIndices bounds the whole edit and not
        // one selection at a time.
        long work = 0;
        foreach (var op in ops)
        {
            switch (op)
            {
                case CutBoxOp c:
                    // Summing the four quaternion parts is a single finiteness test: a NaN or
                    // infinity in any part makes the sum non-finite.
                    if (!(Finite(c.Center) && Finite(c.HalfSize) && float.IsFinite(c.Rotation.X + c.Rotation.Y + c.Rotation.Z + c.Rotation.W)
                        && c.HalfSize.X > 0 && c.HalfSize.Y > 0 && c.HalfSize.Z > 0 && c.HalfSize.Length() <= 10_000f))
                        throw new InvalidDataException("An opening needs a finite box with a size.");
                    break;
                case TransformVerticesOp t:
                    work += Count(t.Vertices);
                    if (!Finite(t.Matrix)) throw new InvalidDataException("A vertex transform must be finite.");
                    break;
                case DeleteFacesOp d: work += Count(d.Faces); break;
                case ExtrudeFacesOp e:
                    work += Count(e.Faces);
                    // A null Direction passes; only a given direction has to be finite.
                    if (!float.IsFinite(e.Distance) || MathF.Abs(e.Distance) > 1_000f || e.Direction is { } dir && !Finite(dir))
                        throw new InvalidDataException("An extrusion needs a finite distance.");
                    break;
                case SubdivideFacesOp sd: work += Count(sd.Faces); break;
                case FlipFacesOp f: work += Count(f.Faces); break;
                case NormalsOp n: work += Count(n.Faces); break;
                case UvProjectOp up:
                    work += Count(up.Faces);
                    if (!Finite(up.Origin) || !Finite(up.AxisU) || !Finite(up.AxisV)
                        || !float.IsFinite(up.Scale.X + up.Scale.Y + up.Offset.X + up.Offset.Y)
                        || up.Channel is < 0 or > 1)
                        throw new InvalidDataException("A UV projection must be finite.");
                    break;
                case UvTransformOp ut:
                    work += Count(ut.Faces);
                    if (!float.IsFinite(ut.Matrix.M11 + ut.Matrix.M12 + ut.Matrix.M21 + ut.Matrix.M22 + ut.Matrix.M31 + ut.Matrix.M32)
                        || ut.Channel is < 0 or > 1)
                        throw new InvalidDataException("A UV transform must be finite.");
                    break;
                case UvMoveOp um:
                    work += Count(um.Vertices);
                    if (!float.IsFinite(um.Delta.X + um.Delta.Y) || um.Channel is < 0 or > 1)
                        throw new InvalidDataException("A UV move must be finite.");
                    break;
                case MoveFacesToPartOp mp: work += Count(mp.Faces); break;
                case TwoSidedOp tsop: work += Count(tsop.Faces); break;
                case AddTrianglesOp at:
                    // An undefined corner list counts as zero corners.
                    work += at.Corners.IsDefault ? 0 : at.Corners.Length;
                    if (!at.Corners.IsDefault && at.Corners.Any(c => !Finite(c)))
                        throw new InvalidDataException("Added faces need finite corners.");
                    break;
                // A null entry is refused here; unknown operation types fall through to default
                // and are accepted without a cost.
                case null: throw new InvalidDataException("A mesh edit has an empty operation.");
                default: break;
            }
        }
        // The limit is applied after the loop, so each operation is checked for finiteness even
        // when the total is over.
        if (work > MaxIndices) throw new InvalidDataException("A mesh edit names too many vertices and faces.");
    }

    private static long Count(ImmutableArray<PartIndices> selection) => MeshSelection.Count(selection);
    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    /// <summary>
    /// One sum stands in for sixteen checks. A large finite matrix whose entries overflow when
    /// added is refused too.
    /// </summary>
    private static bool Finite(Matrix4x4 m)
        => float.IsFinite(m.M11 + m.M12 + m.M13 + m.M14 + m.M21 + m.M22 + m.M23 + m.M24
            + m.M31 + m.M32 + m.M33 + m.M34 + m.M41 + m.M42 + m.M43 + m.M44);

    /// <summary>
    /// What the edit does, as the name of its result. Two edits with the same operations on
    /// the same source give the same name; a changed operation or source gives another.
    /// </summary>
    public static string Signature(MeshEditDefinition edit)
    {
        // The hash covers the source hash and the operations, so the same operations on two
        // meshes give different signatures; ExportPath adds the file name beside it.
        var json = JsonSerializer.SerializeToUtf8Bytes(edit.Source.Hash, ProjectStorage.JsonOptions)
            .Concat(JsonSerializer.SerializeToUtf8Bytes(OpsOf(edit), ProjectStorage.JsonOptions)).ToArray();
        // The first 16 hex digits, lower case: 64 bits of the SHA-256, e.g. "3fa2…" of 16
        // characters.
        return Convert.ToHexString(SHA256.HashData(json))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Where the result is written, under the project's mirror: a folder of its own, a
    /// readable name, and the signature.
    /// </summary>
    public static string ExportPath(Guid project, MeshEditDefinition edit, string sourcePath)
    {
        // Backslashes become slashes first, so a Windows-style path yields its file name on any
        // platform.
        var name = Path.GetFileNameWithoutExtension(sourcePath.Replace('\\', '/'));
        // Anything outside a-z, 0-9 and underscore becomes an underscore, then edge underscores
        // are trimmed; "My Mesh!.obj" gives "my_mesh".
        name = new string(name.ToLowerInvariant().Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' ? c : '_').ToArray()).Trim('_');
        // At most 48 characters of name; the signature still keeps paths apart.
        if (name.Length > 48) name = name[..48];
        // A name left empty after cleaning falls back to "mesh". The project GUID is written as 32
        // digits with no dashes.
        return $@"{ExportRoot}{project:N}\{(name.Length > 0 ? name : "mesh")}_{Signature(edit)}.mesh";
    }

    /// <summary>
    /// Case is ignored, so a path under ExportRoot counts as edited whatever its casing.
    /// </summary>
    public static bool IsEditedPath(string path)
        => path is not null && path.StartsWith(ExportRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>The operations of an edit, as an indexable sequence.</summary>
    public static IReadOnlyList<MeshEditOp> Ops(MeshEditDefinition edit) => OpsOf(edit);

    /// <summary>
    /// An undefined Ops array reads as empty, so a bare definition validates and signs like one
    /// with no operations.
    /// </summary>
    private static ImmutableArray<MeshEditOp> OpsOf(MeshEditDefinition edit)
        => edit.Ops.IsDefault ? ImmutableArray<MeshEditOp>.Empty : edit.Ops;
}
