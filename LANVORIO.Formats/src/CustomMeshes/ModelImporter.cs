/*
 * Turns a glTF, GLB or OBJ file into custom mesh geometry. Read dispatches on the extension to
 * ReadGltf or to ReadObj, which pulls in ReadMtl. Each produces parts in source axes, a material
 * list and warnings, from which Read builds the analysis. Import reruns Read, then orients,
 * centres and yaws every part and fills in normals and tangents the source lacked. Part.Material
 * indexes the material list throughout. glTF images travel as embedded bytes keyed by image index;
 * OBJ textures are resolved to file paths under the names the MTL uses.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using LANVORIO.Core;
using SharpGLTF.Schema2;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Reads a 3D model (glTF, GLB or OBJ) into the custom mesh geometry: one submesh per source material, in the
/// game's Z-up metres after the artist's up axis, scale, yaw and pivot, with the model's materials and the
/// textures they name.
/// </summary>
public static class ModelImporter
{
    /// <summary>The model formats that can be imported.</summary>
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".glb", ".gltf", ".obj" };

    /// <summary>What the model holds, with the settings it most likely wants.</summary>
    public static ModelAnalysis Analyze(string path, IReadOnlyList<string> folders) => Read(path, folders).Analysis;

    /// <summary>The model converted with <paramref name="settings"/>. Throws InvalidDataException when the file
    /// cannot be read or holds no triangles.</summary>
    public static ImportedModel Import(string path, CustomImportSettings settings, IReadOnlyList<string> folders)
    {
        // The file is parsed again here, so Analyze followed by Import reads it twice.
        var source = Read(path, folders);
        // All positions are oriented and scaled first, so the pivot centre is taken in game axes
        // before the yaw is applied.
        var all = source.Parts.SelectMany(p => p.Positions).Select(p => Orient(p, settings)).ToArray();
        // If the oriented X range is 0 to 2, the centre X is 1 and the part ends up spanning -1 to
        // 1.
        var centre = settings.Pivot == CustomPivot.Center && all.Length > 0 ? Bounds3.From(all).Center : Vector3.Zero;
        // Yaw is in degrees about +Z; 90 becomes π/2 and turns +X into +Y.
        var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, settings.Yaw * MathF.PI / 180f);
        var submeshes = source.Parts.Select(part =>
        {
            // The order is orient and scale, then subtract the centre, then rotate, matching how
            // the centre was found.
            var positions = part.Positions.Select(p => Vector3.Transform(Orient(p, settings) - centre, rotation)).ToArray();
            // Missing normals are rebuilt from the raw source positions and then oriented like
            // supplied ones. Scale is forced to 1 because only direction matters and SafeNormal
            // renormalises.
            var normals = (part.Normals ?? GameArchiveIndex.RecalculateNormals(part.Positions, part.Indices).Select(SafeNormal))
                .Select(n => SafeNormal(Vector3.Transform(Orient(n, settings with { Scale = 1 }), rotation))).ToArray();
            // Without UVs every UV is zero, so every triangle is skipped in Tangents and each
            // vertex gets the fallback axis.
            var uv = part.Uv ?? new Vector2[positions.Length];
            var tangents = part.Tangents?.Select(t =>
            {
                var axis = Vector3.Transform(Orient(new Vector3(t.X, t.Y, t.Z), settings with { Scale = 1 }), rotation);
                // The handedness collapses to ±1; a W of 0 becomes +1.
                return new Vector4(SafeNormal(axis), t.W < 0 ? -1 : 1);
            }).ToArray() ?? Tangents(positions, normals, uv, part.Indices);
            return new CustomSubmesh(part.Material, positions, normals, tangents, uv, part.Indices);
        }).ToImmutableArray();
        var warnings = source.Analysis.Warnings;
        return new ImportedModel(source.Analysis, new CustomGeometry(submeshes),
            settings.ImportMaterials ? source.Analysis.Materials : [.. source.Analysis.Materials.Select(m => new CustomMaterial(m.Name))],
            warnings)
        {
            Embedded = source.Embedded,
        };
    }

    /// <summary>
    /// Positions, Normals, Tangents and Uv are parallel per-vertex arrays, and Indices is a flat
    /// triangle list. Material is an index into the reader's material list.
    /// </summary>
    private sealed record Part(int Material, Vector3[] Positions, Vector3[]? Normals, Vector4[]? Tangents, Vector2[]? Uv, uint[] Indices);

    private sealed record Source(ModelAnalysis Analysis, ImmutableArray<Part> Parts, ImmutableDictionary<string, byte[]> Embedded);

    private static Source Read(string path, IReadOnlyList<string> folders)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (!Extensions.Contains(extension)) throw new InvalidDataException("Not a supported 3D model: " + Path.GetFileName(path));
        if (!File.Exists(path)) throw new FileNotFoundException("The model is missing.", path);
        var warnings = ImmutableArray.CreateBuilder<string>();
        var textures = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.OrdinalIgnoreCase);
        var embedded = ImmutableDictionary.CreateBuilder<string, byte[]>(StringComparer.Ordinal);
        List<Part> parts;
        List<CustomMaterial> materials;
        bool skinned;
        try
        {
            (parts, materials, skinned) = extension == ".obj"
                ? ReadObj(path, folders, textures, warnings)
                : ReadGltf(path, embedded, warnings);
        }
        catch (Exception ex) when (ex is not InvalidDataException and not FileNotFoundException and not OperationCanceledException)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} could not be read: {ex.Message}", ex);
        }
        // A model counts as empty when every part has fewer than three indices, the minimum for
        // one triangle.
        if (parts.Count == 0 || parts.All(p => p.Indices.Length < 3)) throw new InvalidDataException(Path.GetFileName(path) + " holds no triangles.");
        if (skinned) warnings.Add("The model is skinned; it is imported in its bind pose without bones.");

        var bounds = Bounds3.From(parts.SelectMany(p => p.Positions));
        // Extent is the bounding-box diagonal in source units; a 400 by 300 by 0 box gives exactly
        // 500, which stays at scale 1.
        float extent = (bounds.Max - bounds.Min).Length();
        // Models far larger than any prop were most likely exported in centimetres.
        var detected = new CustomImportSettings { UpAxis = CustomUpAxis.Y, Scale = extent > 500 ? 0.01f : 1f };
        if (detected.Scale != 1f) warnings.Add("The model looks like it is in centimetres; scale 0.01 is suggested.");
        var analysis = new ModelAnalysis(path, detected, [.. materials], warnings.ToImmutable(),
            parts.Sum(p => p.Positions.Length), parts.Sum(p => p.Indices.Length / 3), parts.Count, skinned, bounds)
        {
            Textures = textures.ToImmutable(),
        };
        return new Source(analysis, [.. parts], embedded.ToImmutable());
    }

    // glTF: every mesh node of the default scene with its world matrix; images travel as embedded bytes.
    private static (List<Part>, List<CustomMaterial>, bool) ReadGltf(string path,
        ImmutableDictionary<string, byte[]>.Builder embedded, ImmutableArray<string>.Builder warnings)
    {
        var model = ModelRoot.Load(path);
        // Each referenced image is stored once under its logical index. Channels sharing an image
        // write the same key, and a channel without content returns null.
        string? Image(MaterialChannel? channel)
        {
            if (channel?.Texture?.PrimaryImage is not { } image || image.Content.IsEmpty) return null;
            string key = $"image_{image.LogicalIndex}";
            embedded[key] = image.Content.Content.ToArray();
            return key;
        }
        var materials = model.LogicalMaterials.Select(m =>
        {
            var color = m.FindChannel("BaseColor");
            var metalRough = m.FindChannel("MetallicRoughness");
            var emissive = m.FindChannel("Emissive");
            var normal = m.FindChannel("Normal");
            return new CustomMaterial(string.IsNullOrWhiteSpace(m.Name) ? $"material_{m.LogicalIndex}" : m.Name)
            {
                BaseColor = color?.Parameter ?? Vector4.One,
                BaseColorTexture = Image(color),
                Metalness = metalRough?.Parameter.X ?? 0f,
                Roughness = metalRough?.Parameter.Y ?? 0.6f,
                // glTF packs roughness in green and metalness in blue of one texture.
                RoughnessTexture = Image(metalRough),
                RoughnessChannel = 1,
                MetalnessTexture = Image(metalRough),
                MetalnessChannel = 2,
                NormalTexture = Image(normal),
                EmissiveColor = emissive is { } e ? new Vector3(e.Parameter.X, e.Parameter.Y, e.Parameter.Z) : Vector3.Zero,
                EmissiveTexture = Image(emissive),
                AlphaCutout = m.Alpha == AlphaMode.MASK,
                AlphaThreshold = m.AlphaCutoff,
                DoubleSided = m.DoubleSided,
            };
        }).ToList();

        var parts = new List<Part>();
        bool skinned = false, defaultMaterial = false;
        // When no default scene is set, the first scene is used; a model with no scenes yields no
        // parts and fails in Read.
        var scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
        var nodes = scene is null ? [] : Flatten(scene.VisualChildren);
        foreach (var node in nodes.Where(n => n.Mesh is not null))
        {
            // Skinning is only noted; vertices still take the node's world matrix.
            skinned |= node.Skin is not null;
            var world = node.WorldMatrix;
            // The inverse transpose keeps normals perpendicular under non-uniform scale; a
            // singular matrix falls back to the world matrix.
            var normalMatrix = Matrix4x4.Invert(world, out var inverse) ? Matrix4x4.Transpose(inverse) : world;
            foreach (var primitive in node.Mesh.Primitives)
            {
                // Points and lines are skipped; strips and fans are expanded into triangles by
                // GetTriangleIndices.
                if (primitive.DrawPrimitiveType != PrimitiveType.TRIANGLES && primitive.DrawPrimitiveType != PrimitiveType.TRIANGLE_STRIP
                    && primitive.DrawPrimitiveType != PrimitiveType.TRIANGLE_FAN) continue;
                var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (positions is null) continue;
                var indices = primitive.GetTriangleIndices().SelectMany(t => new[] { (uint)t.A, (uint)t.B, (uint)t.C }).ToArray();
                int material = primitive.Material?.LogicalIndex ?? -1;
                // Primitives without a material point one past the glTF materials, and the
                // "Default" material is appended there afterwards.
                if (material < 0) { material = materials.Count; defaultMaterial = true; }
                parts.Add(new Part(material,
                    [.. positions.Select(p => Vector3.Transform(p, world))],
                    primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().Select(n => SafeNormal(Vector3.TransformNormal(n, normalMatrix))).ToArray(),
                    primitive.GetVertexAccessor("TANGENT")?.AsVector4Array().Select(t =>
                        new Vector4(SafeNormal(Vector3.TransformNormal(new Vector3(t.X, t.Y, t.Z), world)), t.W)).ToArray(),
                    primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().ToArray(),
                    indices));
            }
        }
        if (defaultMaterial) materials.Add(new CustomMaterial("Default"));
        if (model.LogicalAnimations.Count > 0) warnings.Add("Animations are not imported.");
        return (parts, materials, skinned);
    }

    /// <summary>
    /// Children are pushed in reverse so pops follow document order. Roots A and B, with A's
    /// children C and D, give A, C, D, B.
    /// </summary>
    private static List<Node> Flatten(IEnumerable<Node> roots)
    {
        var result = new List<Node>();
        var stack = new Stack<Node>(roots.Reverse());
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            result.Add(node);
            foreach (var child in node.VisualChildren.Reverse()) stack.Push(child);
        }
        return result;
    }

    // OBJ: one part per material used; faces with more than three corners are fanned; V is flipped to top-down.
    private static (List<Part>, List<CustomMaterial>, bool) ReadObj(string path, IReadOnlyList<string> folders,
        ImmutableDictionary<string, string>.Builder textures, ImmutableArray<string>.Builder warnings)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var v = new List<Vector3>();
        var vt = new List<Vector2>();
        var vn = new List<Vector3>();
        var materials = new List<CustomMaterial>();
        // Each material gets its own builder. Seen maps a (position, uv, normal) triple to the
        // vertex already emitted for it, so corners repeating a triple share one vertex. Normals
        // turns false once any vertex lacks a normal.
        var builders = new Dictionary<int, (List<Vector3> P, List<Vector3> N, List<Vector2> T, List<uint> I, Dictionary<(int, int, int), uint> Seen, bool Normals)>();
        int current = -1;
        int MaterialIndex(string name)
        {
            int found = materials.FindIndex(m => m.Name == name);
            if (found >= 0) return found;
            materials.Add(new CustomMaterial(name));
            return materials.Count - 1;
        }
        // The invariant culture keeps '.' as the decimal separator whatever the machine's locale.
        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A null separator array splits on any whitespace.
            string[] w = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "v" when w.Length >= 4: v.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                // V is flipped, so 0.25 becomes 0.75.
                case "vt" when w.Length >= 3: vt.Add(new Vector2(F(w[1]), 1 - F(w[2]))); break;
                case "vn" when w.Length >= 4: vn.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                // Both "mtllib" and "usemtl" are six characters, so the rest of the line, spaces
                // included, is taken as the name.
                case "mtllib": ReadMtl(Path.Combine(folder, line[6..].Trim()), folders, materials, textures, warnings); break;
                case "usemtl": current = MaterialIndex(line[6..].Trim()); break;
                case "f" when w.Length >= 4:
                {
                    // Faces before any usemtl go to a "Default" material.
                    if (current < 0) current = MaterialIndex("Default");
                    if (!builders.TryGetValue(current, out var b))
                        builders[current] = b = (new(), new(), new(), new(), new(), true);
                    var corners = new List<uint>();
                    for (int c = 1; c < w.Length; c++)
                    {
                        string[] refs = w[c].Split('/');
                        // OBJ indices are 1-based, and negatives count back from the end; an
                        // absent or empty field gives -1. With 10 normals, "3//-1" gives position
                        // 2, no UV and normal 9.
                        int Index(int at, int count) => at < refs.Length && refs[at].Length > 0
                            ? (int.Parse(refs[at], CultureInfo.InvariantCulture) is var i && i < 0 ? count + i : i - 1) : -1;
                        var key = (Index(0, v.Count), Index(1, vt.Count), Index(2, vn.Count));
                        // Only the position index is checked; a bad UV or normal index just yields
                        // a zero UV or a missing normal.
                        if (key.Item1 < 0 || key.Item1 >= v.Count) throw new InvalidDataException("A face names a vertex that does not exist.");
                        if (!b.Seen.TryGetValue(key, out uint vertex))
                        {
                            vertex = (uint)b.P.Count;
                            b.Seen[key] = vertex;
                            b.P.Add(v[key.Item1]);
                            b.T.Add(key.Item2 >= 0 && key.Item2 < vt.Count ? vt[key.Item2] : Vector2.Zero);
                            bool has = key.Item3 >= 0 && key.Item3 < vn.Count;
                            b.N.Add(has ? vn[key.Item3] : Vector3.Zero);
                            if (!has) builders[current] = b = b with { Normals = false };
                        }
                        corners.Add(vertex);
                    }
                    // A fan over corners 0 to 4 gives triangles (0,1,2), (0,2,3) and (0,3,4).
                    for (int c = 1; c + 1 < corners.Count; c++) b.I.AddRange([corners[0], corners[c], corners[c + 1]]);
                    break;
                }
            }
        }
        // Parts follow material-index order. Tangents are left null, so Import always computes
        // them for OBJ.
        var parts = builders.OrderBy(b => b.Key).Select(b => new Part(b.Key, [.. b.Value.P],
            b.Value.Normals ? [.. b.Value.N.Select(SafeNormal)] : null, null, [.. b.Value.T], [.. b.Value.I])).ToList();
        return (parts, materials, false);
    }

    private static void ReadMtl(string file, IReadOnlyList<string> folders, List<CustomMaterial> materials,
        ImmutableDictionary<string, string>.Builder textures, ImmutableArray<string>.Builder warnings)
    {
        // A missing library only adds a warning; the faces still import with name-only materials.
        if (!File.Exists(file))
        {
            warnings.Add("The material library " + Path.GetFileName(file) + " is missing.");
            return;
        }
        int current = -1;
        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        // The name is looked up first beside the MTL, then in each extra folder, each time as
        // written and then as a bare file name, and the first existing file wins. The name as
        // written is returned even when nothing is found.
        string? Texture(string reference)
        {
            // Options before the file name (-bm 1 …) are skipped; the name is the last word.
            string name = reference.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
            var candidates = new[] { Path.GetDirectoryName(file)! }.Concat(folders)
                .SelectMany(f => new[] { Path.Combine(f, name), Path.Combine(f, Path.GetFileName(name)) });
            if (candidates.FirstOrDefault(File.Exists) is { } found) textures[name] = Path.GetFullPath(found);
            else warnings.Add("Texture not found: " + name);
            return name;
        }
        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            // The key is the first word; lines without a space carry no value and are skipped.
            int space = line.IndexOf(' ');
            if (space < 0) continue;
            string key = line[..space], value = line[(space + 1)..].Trim();
            if (key == "newmtl")
            {
                // An existing material of the same name, for example one created earlier by
                // usemtl, is reused so its index stays stable.
                current = materials.FindIndex(m => m.Name == value);
                if (current < 0) { materials.Add(new CustomMaterial(value)); current = materials.Count - 1; }
                continue;
            }
            // Properties before any newmtl are ignored.
            if (current < 0) continue;
            var m = materials[current];
            string[] w = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            materials[current] = key switch
            {
                "Kd" when w.Length >= 3 => m with { BaseColor = new Vector4(F(w[0]), F(w[1]), F(w[2]), m.BaseColor.W) },
                "d" => m with { BaseColor = m.BaseColor with { W = F(w[0]) } },
                "map_Kd" => m with { BaseColorTexture = Texture(value) },
                "map_Bump" or "bump" or "norm" => m with { NormalTexture = Texture(value) },
                "Pr" => m with { Roughness = F(w[0]) },
                "map_Pr" => m with { RoughnessTexture = Texture(value) },
                "Pm" => m with { Metalness = F(w[0]) },
                "map_Pm" => m with { MetalnessTexture = Texture(value) },
                "Ke" when w.Length >= 3 => m with { EmissiveColor = new Vector3(F(w[0]), F(w[1]), F(w[2])) },
                "map_Ke" => m with { EmissiveTexture = Texture(value) },
                _ => m,
            };
        }
    }

    /// <summary>Source axes to the game's Z-up, then the artist's scale.</summary>
    private static Vector3 Orient(Vector3 p, CustomImportSettings settings) =>
        (settings.UpAxis == CustomUpAxis.Y ? new Vector3(p.X, -p.Z, p.Y) : p) * settings.Scale;

    /// <summary>
    /// A near-zero vector becomes +Z instead of the NaNs that normalising it would give.
    /// </summary>
    private static Vector3 SafeNormal(Vector3 n) => n.LengthSquared() > 1e-12f ? Vector3.Normalize(n) : Vector3.UnitZ;

    /// <summary>Tangents along U from the UV layout, sign from the bitangent's side.</summary>
    private static Vector4[] Tangents(Vector3[] positions, Vector3[] normals, Vector2[] uv, uint[] indices)
    {
        // Tangent and bitangent sums are accumulated per vertex from unnormalised edges, so larger
        // triangles weigh more.
        var tan = new Vector3[positions.Length];
        var bit = new Vector3[positions.Length];
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            uint a = indices[t], b = indices[t + 1], c = indices[t + 2];
            Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
            Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
            // r is the UV-space determinant; it is zero when a triangle's UVs are collinear or
            // identical, and such triangles add nothing.
            float r = d1.X * d2.Y - d2.X * d1.Y;
            if (MathF.Abs(r) < 1e-12f) continue;
            // These solve e1 = d1.X·T + d1.Y·B and e2 = d2.X·T + d2.Y·B for the tangent T and
            // bitangent B.
            var u = (e1 * d2.Y - e2 * d1.Y) / r;
            var w = (e2 * d1.X - e1 * d2.X) / r;
            tan[a] += u; tan[b] += u; tan[c] += u;
            bit[a] += w; bit[b] += w; bit[c] += w;
        }
        var result = new Vector4[positions.Length];
        for (int i = 0; i < result.Length; i++)
        {
            var n = normals[i];
            // The normal component is removed so the tangent lies in the surface.
            var t = tan[i] - n * Vector3.Dot(n, tan[i]);
            // The fallback crosses with X unless the normal is close to X, in which case Y is
            // used, so the cross product is never near zero.
            if (t.LengthSquared() < 1e-12f) t = MathF.Abs(n.X) < 0.9f ? Vector3.Cross(n, Vector3.UnitX) : Vector3.Cross(n, Vector3.UnitY);
            t = Vector3.Normalize(t);
            // W is -1 when the accumulated bitangent points against n × t, as with mirrored UVs.
            result[i] = new Vector4(t, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0 ? -1 : 1);
        }
        return result;
    }
}
