/*
 * Turns a slot list, piece geometry and a texture folder into the byte records of a mod, with the
 * mesh record first and one texture record per cooked slot channel after it. Cook encodes the
 * textures and records each archive path under its slot index and channel letter. That dictionary
 * is the only state the material builders read; any key it lacks falls back to the white editor
 * texture. BuildMesh writes the pieces as a glb file, strips a static game mesh down to a frame
 * and passes both to WolvenKit's importer. It then reads the result back, replaces its materials
 * and appearance and sets its surface area and hash. Verify checks the final bytes, and any
 * failure along the way surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using BCnEncoder.Encoder;
using WolvenKit.Common;
using WolvenKit.Common.Model.Arguments;
using WolvenKit.Common.Services;
using WolvenKit.Core.Interfaces;
using WolvenKit.Core.Services;
using WolvenKit.Modkit.RED4;
using WolvenKit.Modkit.RED4.GeneralStructs;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;
using LANVORIO.Core;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Turns modelled geometry and its textures into the files of a mod: one
/// compressed texture per used slot channel and a <c>.mesh</c> record. The
/// record starts from a static game mesh, gets its geometry through WolvenKit's
/// glb importer, one material entry per slot and a single appearance naming a
/// material per piece; the SurfaceArea moments are recomputed from the geometry.
/// </summary>
public static class CustomMeshCooker {
    public const int Format = 3;

    /// <summary>
    /// Base materials for the local instances: Standard uses the first, Glass the second and
    /// Multilayer the third.
    /// </summary>
    public const string StandardTemplate = @"engine\materials\metal_base.remt";
    public const string GlassTemplate = @"base\materials\glass.mt";
    public const string MultilayerTemplate = @"engine\materials\multilayered.mt";

    /// <summary>
    /// Stands in wherever a slot channel has no cooked texture: Standard's BaseColor and Emissive,
    /// and every parameter of a Custom slot.
    /// </summary>
    public const string WhiteTexture = @"engine\textures\editor\white.xbm";

    // Static decoration meshes tried first as the starting record.
    private static readonly string[] MeshTemplates = {
        @"base\environment\decoration\lighting\residential\poor_desk_lamp\poor_desk_lamp_f.mesh",
        @"base\environment\decoration\misc\paper\magazine\magazine_a.mesh",
    };

    /// <summary>
    /// The share of a piece's triangles the rebuild may lose before the
    /// generated mesh is refused.
    /// </summary>
    public const double MaxDroppedTriangles = 0.005;

    /// <summary>
    /// Cancellation is checked only before each texture, so the mesh build at the end runs to
    /// completion once started. A missing texture file is skipped without error.
    /// </summary>
    public static IReadOnlyList<CookedFile> Cook(CustomMeshInfo info, CustomGeometry geometry, string textureFolder,
        GameArchiveIndex index, string workDirectory, IProgress<string>? progress = null,
        System.Threading.CancellationToken cancellation = default) {
        var files = new List<CookedFile>();
        var textures = new Dictionary<(int, char), string>(); // slot -> channel -> texture path
        for (var i = 0; i < info.Materials.Length; i++) {
            var m = info.Materials[i];
            // Game and Multilayer slots point at existing game resources, so no textures are
            // cooked for them.
            if (m.Kind is CustomMaterialKind.Game or CustomMaterialKind.Multilayer) continue;

            // A null file name or a file absent from the folder cooks nothing and leaves no
            // dictionary key. Otherwise the image is fitted to the import size limit first, then
            // prepared, then encoded with the kind chosen from the prepared image.
            void Texture(char channel, string? file, Func<RgbaImage, RgbaImage> prepare, Func<RgbaImage, TextureKind> kind) {
                if (file == null) return;
                cancellation.ThrowIfCancellationRequested();
                var path = System.IO.Path.Combine(textureFolder, file);
                if (!System.IO.File.Exists(path)) return;
                progress?.Report($"Texture {m.Name} ({channel})…");
                var image = prepare(TextureFiles.Fit(TextureFiles.Load(path), info.Import.MaxTextureSize));
                var archivePath = LANVORIO.Core.CustomMeshPaths.Texture(info.Id, i, channel);
                files.Add(new CookedFile(archivePath, XbmWriter.Write(image, kind(image), CompressionQuality.Balanced)));
                textures[(i, channel)] = archivePath;
            }

            // Base colour keeps its alpha only when the slot uses cutout and the image actually
            // has alpha; otherwise it is encoded as plain colour.
            Texture('d', m.BaseColorTexture, x => x, x => m.AlphaCutout && x.HasAlpha()
                ? TextureKind.ColorAlpha : TextureKind.Color);
            // When FlipNormalGreen is set, the green channel is flipped before the normal map is
            // encoded.
            Texture('n', m.NormalTexture, x => m.FlipNormalGreen ? TextureFiles.FlipGreen(x) : x,
                _ => TextureKind.Normal);
            if (m.Kind == CustomMaterialKind.Standard) {
                // Roughness and metalness each take one chosen channel of their image as a gray
                // map. Only roughness can be inverted.
                Texture('r', m.RoughnessTexture, x => TextureFiles.Channel(x, m.RoughnessChannel, m.InvertRoughness),
                    _ => TextureKind.Gray);
                Texture('m', m.MetalnessTexture, x => TextureFiles.Channel(x, m.MetalnessChannel, false),
                    _ => TextureKind.Gray);
                // The emissive map is cooked only when EmissiveEV is positive, the same condition
                // under which Standard sets Emissive at all.
                if (m.EmissiveEV > 0)
                    Texture('e', m.EmissiveTexture, x => x, _ => TextureKind.Color);
            }

            if (m.Kind == CustomMaterialKind.Custom) {
                // The uploaded slots, each on the channel letter of its position.
                foreach (var p in m.Parameters.Where(p => p.File != null))
                    Texture(ParameterChannel(m, p.Name), p.File, x => x, x => MaterialInstances.TextureKindFor(p.Name, x));
            }
        }

        void Report(string message) => progress?.Report(message);
        Report("Mesh…");
        // Inserting at index 0 puts the mesh record ahead of every texture record in the result.
        files.Insert(0, new CookedFile(info.MeshPath, BuildMesh(info, geometry, index, workDirectory, textures)));
        return files;
    }

    /// <summary>
    /// Pieces are matched by position throughout: the glb nodes, the render chunk infos, the
    /// appearance entries and the checks after import all follow geometry.Submeshes order.
    /// </summary>
    private static byte[] BuildMesh(CustomMeshInfo info, CustomGeometry geometry,
        GameArchiveIndex index, string work, IReadOnlyDictionary<(int, char), string> textures) {
        Directory.CreateDirectory(work);
        // The glb is named after the mesh id, so a second cook of the same id overwrites it.
        var glb = Path.Combine(work, info.Id + ".glb");
        WriteGlb(geometry, glb);

        var mesh = Template(index);
        // Everything the template carried over goes; only its render blob stays as a frame.
        var blob = (rendRenderMeshBlob)mesh.RenderResourceBlob.Chunk!;
        // Clearing materials, bones, LOD data and the topology and wind parts of the header leaves
        // only the render blob frame. The importer and ApplyMaterials then fill that frame from
        // this cook alone.
        mesh.Parameters.Clear();
        mesh.MaterialEntries.Clear();
        mesh.ExternalMaterials.Clear();
        mesh.LocalMaterialInstances.Clear();
        mesh.LocalMaterialBuffer = new();
        mesh.PreloadExternalMaterials.Clear();
        mesh.PreloadLocalMaterialInstances.Clear();
        mesh.InplaceResources.Clear();
        mesh.Appearances.Clear();
        mesh.FloatTrackNames.Clear();
        mesh.BoneNames.Clear();
        mesh.BoneRigMatrices.Clear();
        mesh.BoneVertexEpsilons.Clear();
        mesh.LodBoneMask.Clear();
        // A single LOD level at distance 0 matches the LodMask of 1 given to every chunk.
        mesh.LodLevelInfo = new CArray<CFloat> { 0f };
        mesh.ObjectType = ERenderObjectType.ROT_Static;

        blob.Header.BonePositions.Clear();
        blob.Header.SpeedTreeWind.Clear();
        blob.Header.OpacityMicromaps.Clear();
        blob.Header.CustomData.Clear();
        blob.Header.TopologyData.Clear();
        blob.Header.TopologyMetadata.Clear();
        blob.Header.Topology.Clear();
        blob.Header.RenderLODs = new CArray<CFloat> { 0f };
        blob.Header.RenderChunkInfos.Clear();

        // Every piece draws on the first LOD; two-sided slots draw both faces.
        foreach (var p in geometry.Submeshes) {
            var render = EMeshChunkFlags.MCF_RenderInScene | EMeshChunkFlags.MCF_RenderInShadows;
            // A piece whose material index is out of range gets null here and is drawn one-sided.
            if (info.Materials.ElementAtOrDefault(p.Material)?.DoubleSided == true) render |= EMeshChunkFlags.MCF_IsTwoSided;
            blob.Header.RenderChunkInfos.Add(new rendChunk { RenderMask = render, LodMask = 1 });
        }

        // WolvenKit's importer writes the geometry into the record; its errors
        // go into the exception.
        using var rig = new MemoryStream();
        rig.Write(CustomCr2w.Write(mesh));
        // The record is rewound so the importer reads it from the start. The imported result is
        // then taken from the same stream with ToArray.
        rig.Position = 0;
        var logger = new CookLogger();
        var hash = new HashService(compute: false);
        var hook = new HookService();
        var tools = new ModTools(logger, null, hash, new Red4ParserService(hash, logger, hook), null, hook);
        // Materials are not imported because ApplyMaterials replaces them afterwards. Node names
        // are used for mesh names, which WriteGlb sets to piece_NNNN.
        var gltf = new GltfImportArgs { ImportMaterials = false, OverrideMeshNameWithNodeName = true, FillEmpty = false, ImportGarmentSupport = false };
        if (!tools.ImportMesh(new FileInfo(glb), rig, gltf))
            throw new InvalidDataException("WolvenKit could not write the mesh geometry." +
                (logger.Errors.Count > 0 ? " " + string.Join(" ", logger.Errors) : ""));

        using var rebuilt = CustomCr2w.Read(rig.ToArray());
        if (rebuilt.RootChunk is not CMesh result || result.RenderResourceBlob.Chunk is not rendRenderMeshBlob blob2)
            throw new InvalidDataException("The generated mesh has no render data.");
        // A chunk count that differs from the piece count would misalign the appearance, which
        // names one material per piece by position.
        if (blob2.Header.RenderChunkInfos.Count != geometry.Submeshes.Length)
            throw new InvalidDataException(
                $"The generated mesh has {blob2.Header.RenderChunkInfos.Count} chunks for {geometry.Submeshes.Length} pieces.");

        ApplyMaterials(result, info, geometry, textures);
        result.SurfaceAreaPerAxis = SurfaceArea(geometry);
        // The hash depends only on the mesh path, the info version and the total vertex count. For
        // example, a path, version 3 and 1200 vertices give the same hash whatever the triangles
        // are.
        result.GeometryHash = CustomMeshInfo.Fnv1a64(
            $"{info.MeshPath}:{info.Version}:{geometry.Submeshes.Sum(s => s.Positions.Length)}");

        var bytes = CustomCr2w.Write(result);
        // Verify runs on the final bytes, after materials and the appearance are set, so its
        // appearance check sees what will be shipped.
        Verify(bytes, geometry);
        return bytes;
    }

    private static CMesh Template(GameArchiveIndex index) {
        // The known templates first, then up to 200 decoration meshes: the first
        // static one with render data and no bones is taken.
        foreach (var path in MeshTemplates.Concat(index.PathsWithExtension(".mesh")
                     .Where(p => p.Contains(@"\decoration\", StringComparison.OrdinalIgnoreCase)).Take(200))) {
            var file = index.ReadFile(path);
            // The first candidate that is static, has a render blob and has no bones is returned
            // with its file still open. Every rejected file is disposed.
            if (file?.RootChunk is CMesh { RenderResourceBlob.Chunk: rendRenderMeshBlob, BoneNames.Count: 0 } mesh
                && mesh.ObjectType == ERenderObjectType.ROT_Static)
                return mesh;
            file?.Dispose();
        }
        // Reached when nothing matched, for example when the index holds no readable mesh at all.
        throw new InvalidOperationException("No static game mesh found to start the custom mesh from (open the game first).");
    }

    /// <summary>
    /// One triangle list per piece, with normals, tangents and one UV set.
    /// WolvenKit's importer reads the node names, not the mesh or primitive ones.
    /// </summary>
    internal static void WriteGlb(CustomGeometry geometry, string path) {
        var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
        var scene = model.UseScene("scene");
        for (var i = 0; i < geometry.Submeshes.Length; i++) {
            var piece = geometry.Submeshes[i];
            // Four-digit zero padding keeps names in piece order: piece 7 becomes piece_0007. Mesh
            // and node share the name because the importer reads the node name.
            var name = $"piece_{i:0000}";
            var mesh = model.CreateMesh(name);
            var primitive = mesh.CreatePrimitive()
                .WithVertexAccessor("POSITION", piece.Positions)
                .WithVertexAccessor("NORMAL", piece.Normals)
                .WithVertexAccessor("TANGENT", piece.Tangents)
                .WithVertexAccessor("TEXCOORD_0", piece.Uv)
                .WithIndicesAccessor(SharpGLTF.Schema2.PrimitiveType.TRIANGLES, piece.Indices.Select(x => (int)x).ToArray());
            scene.CreateNode(name).Mesh = mesh;
        }
        model.SaveGLB(path);
    }

    /// <summary>
    /// The material entry name of a slot: its index, then its name in lowercase
    /// ASCII letters and digits, cut to 32 characters.
    /// </summary>
    internal static string SlotName(CustomMaterial m, int index) {
        // Characters other than ASCII letters and digits become underscores, and the underscores
        // at either end are trimmed. For example, "Brushed Metal!" becomes "brushed_metal".
        var safe = new string(m.Name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        // Slot 3 named "Brushed Metal!" gives "m03_brushed_metal". A name with no letters or
        // digits gives just "m03". The 32-character cut happens after trimming, so a cut name can
        // end in an underscore.
        return $"m{index:00}" + (safe.Length > 0 ? "_" + (safe.Length > 32 ? safe[..32] : safe) : "");
    }

    private static void ApplyMaterials(CMesh mesh, CustomMeshInfo info, CustomGeometry geometry,
        IReadOnlyDictionary<(int, char), string> textures) {
        mesh.MaterialEntries.Clear();
        mesh.ExternalMaterials.Clear();
        mesh.LocalMaterialInstances.Clear();
        mesh.LocalMaterialBuffer = new();
        mesh.Appearances.Clear();

        // At least one name exists even with no slots: a Standard "Default" slot fills it, so
        // every piece can still name a material.
        var names = new string[Math.Max(1, info.Materials.Length)];
        for (var i = 0; i < names.Length; i++) {
            var m = i < info.Materials.Length ? info.Materials[i] : new CustomMaterial("Default");
            names[i] = SlotName(m, i);
            // A Game slot with a blank material path falls through to the local branch, where the
            // switch makes it Standard.
            if (m.Kind == CustomMaterialKind.Game && !string.IsNullOrWhiteSpace(m.GameMaterial)) {
                mesh.MaterialEntries.Add(new CMeshMaterialEntry {
                    Name = names[i],
                    Index = (ushort)mesh.ExternalMaterials.Count,
                    IsLocalInstance = false,
                });
                mesh.ExternalMaterials.Add(new CResourceAsyncReference<IMaterial>(m.GameMaterial));
            } else {
                mesh.MaterialEntries.Add(new CMeshMaterialEntry {
                    Name = names[i],
                    Index = (ushort)mesh.LocalMaterialBuffer.Materials.Count,
                    IsLocalInstance = true,
                });
                var local = mesh.LocalMaterialBuffer.Materials;
                // A Multilayer slot missing its setup or mask, and a Custom slot without a base
                // material, fall through to Standard.
                local.Add(m.Kind switch {
                    CustomMaterialKind.Glass => Glass(m, i, textures),
                    CustomMaterialKind.Multilayer when !string.IsNullOrWhiteSpace(m.MultilayerSetup)
                        && !string.IsNullOrWhiteSpace(m.MultilayerMask) => Multilayer(m),
                    CustomMaterialKind.Custom when !string.IsNullOrWhiteSpace(m.BaseMaterial) =>
                        MaterialInstances.FromParameters(m, (parameter, _) =>
                            textures.GetValueOrDefault((i, ParameterChannel(m, parameter))) ?? WhiteTexture),
                    _ => Standard(m, i, textures),
                });
            }
        }

        // One appearance naming a material per piece, in chunk order.
        var appearance = new meshMeshAppearance { Name = "default" };
        foreach (var p in geometry.Submeshes)
            appearance.ChunkMaterials.Add(names[Math.Clamp(p.Material, 0, names.Length - 1)]);
        mesh.Appearances.Add(new CHandle<meshMeshAppearance>(appearance));
    }

    /// <summary>
    /// An instance of the given base material with no values yet.
    /// </summary>
    internal static CMaterialInstance Instance(string template) => new() {
        BaseMaterial = new CResourceReference<IMaterial>(template),
        Values = new CArray<CKeyValuePair>(),
        ResourceVersion = 4,
    };

    /// <summary>
    /// Values are appended in call order, and nothing checks for a key that is already present.
    /// </summary>
    private static void Set(CMaterialInstance instance, string key, IRedType value)
        => instance.Values.Add(new CKeyValuePair { Key = key, Value = value });

    private static CResourceReference<ITexture> Texture(string path) => new(path);

    /// <summary>
    /// Converts an sRGB colour component to linear space.
    /// </summary>
    private static float Linear(float srgb) => srgb <= 0.04045f ? srgb / 12.92f : MathF.Pow((srgb + 0.055f) / 1.055f, 2.4f);

    private static WolvenKit.RED4.Types.Vector4 V4(float x, float y, float z, float w) => new() { X = x, Y = y, Z = z, W = w };

    /// <summary>
    /// Each component is scaled to 0..255, clamped and truncated, so 0.5 gives 127 and 1.2 gives
    /// 255.
    /// </summary>
    private static CColor Color(Vector3 c, float a = 1) => new() {
        Red = (byte)Math.Clamp(c.X * 255, 0, 255), Green = (byte)Math.Clamp(c.Y * 255, 0, 255),
        Blue = (byte)Math.Clamp(c.Z * 255, 0, 255), Alpha = (byte)Math.Clamp(a * 255, 0, 255),
    };

    /// <summary>
    /// A cooked map is paired with scale 1 and bias 0, and a missing one with scale 0 and the
    /// slot's clamped value as bias. For example, roughness 0.7 with no map sets RoughnessScale 0
    /// and RoughnessBias 0.7.
    /// </summary>
    internal static CMaterialInstance Standard(CustomMaterial m, int i, IReadOnlyDictionary<(int, char), string> textures) {
        var instance = Instance(StandardTemplate);
        Set(instance, "BaseColor", Texture(textures.TryGetValue((i, 'd'), out var d) ? d : WhiteTexture));
        // The colour components are linearized, while alpha is passed through unchanged.
        Set(instance, "BaseColorScale", V4(Linear(m.BaseColor.X), Linear(m.BaseColor.Y), Linear(m.BaseColor.Z), m.BaseColor.W));
        if (textures.TryGetValue((i, 'r'), out var r)) {
            Set(instance, "Roughness", Texture(r));
            Set(instance, "RoughnessScale", (CFloat)1f);
            Set(instance, "RoughnessBias", (CFloat)0f);
        } else {
            Set(instance, "RoughnessScale", (CFloat)0f);
            Set(instance, "RoughnessBias", (CFloat)Math.Clamp(m.Roughness, 0f, 1f));
        }
        if (textures.TryGetValue((i, 'm'), out var met)) {
            Set(instance, "Metalness", Texture(met));
            Set(instance, "MetalnessScale", (CFloat)1f);
            Set(instance, "MetalnessBias", (CFloat)0f);
        } else {
            Set(instance, "MetalnessScale", (CFloat)0f);
            Set(instance, "MetalnessBias", (CFloat)Math.Clamp(m.Metalness, 0f, 1f));
        }
        if (textures.TryGetValue((i, 'n'), out var n)) {
            Set(instance, "Normal", Texture(n));
            // NormalStrength is written only alongside a normal map and is not clamped.
            Set(instance, "NormalStrength", (CFloat)m.NormalStrength);
        }
        if (m.AlphaCutout) {
            // EnableMask and AlphaThreshold are set only for cutout slots; the threshold is
            // clamped to 0..1.
            instance.EnableMask = true;
            Set(instance, "AlphaThreshold", (CFloat)Math.Clamp(m.AlphaThreshold, 0f, 1f));
        }
        if (m.EmissiveEV > 0) {
            Set(instance, "Emissive", Texture(textures.TryGetValue((i, 'e'), out var e) ? e : WhiteTexture));
            // An all-zero emissive colour is replaced by white, so a positive EmissiveEV still
            // emits.
            Set(instance, "EmissiveColor", Color(m.EmissiveColor.LengthSquared() > 0 ? m.EmissiveColor : Vector3.One));
            Set(instance, "EmissiveEV", (CFloat)m.EmissiveEV);
        }
        return instance;
    }

    /// <summary>
    /// A layered material re-aims the multilayered shader at one of the game's
    /// setups and masks: its own colour, roughness and metalness are what that
    /// pairing was authored with.
    /// </summary>
    internal static CMaterialInstance Multilayer(CustomMaterial m) {
        // Only the setup and mask references are written; none of the slot's colour values are
        // used.
        var instance = Instance(MultilayerTemplate);
        Set(instance, "MultilayerSetup", new CResourceReference<Multilayer_Setup>(m.MultilayerSetup));
        Set(instance, "MultilayerMask", new CResourceReference<Multilayer_Mask>(m.MultilayerMask));
        return instance;
    }

    internal static CMaterialInstance Glass(CustomMaterial m, int i, IReadOnlyDictionary<(int, char), string> textures) {
        var instance = Instance(GlassTemplate);
        // Unlike Standard, the tint takes the sRGB components directly without Linear, and the
        // base colour's alpha is ignored.
        Set(instance, "TintColor", Color(new Vector3(m.BaseColor.X, m.BaseColor.Y, m.BaseColor.Z)));
        // Opacity is clamped to 0..1; a normal map is added only if one was cooked for the slot.
        Set(instance, "Opacity", (CFloat)Math.Clamp(m.GlassOpacity, 0f, 1f));
        if (textures.TryGetValue((i, 'n'), out var n)) {
            Set(instance, "Normal", Texture(n));
            Set(instance, "NormalStrength", (CFloat)m.NormalStrength);
        }
        return instance;
    }

    /// <summary>
    /// Summed absolute components of the triangle area vectors, per axis; the
    /// Z sum goes into Y and the Y sum into Z.
    /// </summary>
    private static WolvenKit.RED4.Types.Vector3 SurfaceArea(CustomGeometry geometry) {
        double x = 0, y = 0, z = 0;
        foreach (var p in geometry.Submeshes) {
            // The loop stops once fewer than three indices remain, so a trailing partial triangle
            // is ignored.
            for (var i = 0; i + 2 < p.Indices.Length; i += 3) {
                var a = p.Positions[(int)p.Indices[i]];
                var n = Vector3.Cross(p.Positions[(int)p.Indices[i + 1]] - a, p.Positions[(int)p.Indices[i + 2]] - a) * 0.5f;
                // For example, the triangle (0,0,0), (1,0,0), (0,1,0) has half cross product
                // (0,0,0.5), which adds 0.5 to Y and nothing to X or Z.
                x += Math.Abs(n.X); y += Math.Abs(n.Z); z += Math.Abs(n.Y);
            }
        }
        return new WolvenKit.RED4.Types.Vector3 { X = (float)x, Y = (float)y, Z = (float)z };
    }

    /// <summary>
    /// Info, warning, success and debug messages are dropped; errors are kept in order for
    /// BuildMesh's exception text.
    /// </summary>
    private sealed class CookLogger : ILoggerService {
        public List<string> Errors { get; } = new();
        public LoggerVerbosity LoggerVerbosity { get; private set; }
        public void SetLoggerVerbosity(LoggerVerbosity verbosity) => LoggerVerbosity = verbosity;
        public void Info(string s) { }
        public void Warning(string s) { }
        public void Error(string s) => Errors.Add(s);
        public void Error(Exception exception) => Errors.Add(exception.Message);
        public void Success(string s) { }
        public void Debug(string s) { }
    }

    internal static char ParameterChannel(CustomMaterial m, string parameter) {
        var channels = m.Parameters.Where(p => p.File != null).Select(p => p.Name).ToList();
        // A parameter without a file gives IndexOf -1, which is raised to 0, so it shares 'A' with
        // the first uploaded parameter.
        return (char)('A' + Math.Max(0, channels.IndexOf(parameter)));
    }

    // Reads the written record back and checks that every piece and its
    // appearance survived.
    private static void Verify(byte[] bytes, CustomGeometry geometry) {
        // The bytes are parsed again from scratch, so the check covers serialization as well as
        // the in-memory record.
        using var file = CustomCr2w.Read(bytes);
        if (file.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
            throw new InvalidDataException("The generated mesh cannot be read back.");
        var info = MeshTools.GetMeshesinfo(blob, mesh, "");
        using var buffer = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
        // WolvenKit's own extractor decodes the render buffer, and its pieces are compared with
        // the source pieces by position.
        var pieces = MeshTools.ContainRawMesh(buffer, info, false);
        if (pieces.Count != geometry.Submeshes.Length)
            throw new InvalidDataException(
                $"The generated mesh holds {pieces.Count} pieces instead of {geometry.Submeshes.Length}.");
        for (var i = 0; i < pieces.Count; i++) {
            // Every vertex must survive; only a small share of triangles may be lost.
            var vertices = pieces[i].positions?.Length ?? 0;
            // A piece with no decoded positions or indices counts as zero and therefore fails
            // unless nothing was expected.
            var indices = pieces[i].indices?.Length ?? 0;
            var expectedVertices = geometry.Submeshes[i].Positions.Length;
            var expectedIndices = geometry.Submeshes[i].Indices.Length;
            if (!PieceIntact(vertices, indices, expectedVertices, expectedIndices))
                throw new InvalidDataException(
                    $"Piece {i} of the generated mesh lost geometry ({vertices} vertices and {indices} indices written, {expectedVertices} and {expectedIndices} expected).");
        }
        // Only the first appearance is checked, and it must list exactly one material per decoded
        // piece.
        var appearance = mesh.Appearances.FirstOrDefault()?.Chunk;
        if (appearance == null || appearance.ChunkMaterials.Count != pieces.Count)
            throw new InvalidDataException("The generated mesh's appearance does not cover every piece.");
    }

    /// <summary>
    /// True when the written piece has exactly the expected vertices, whole
    /// triangles, no more indices than expected, and lost no more triangles than
    /// the larger of <see cref="MaxDroppedTriangles"/> of them and the smaller of
    /// four and 2% of them -- the check <see cref="Verify"/> applies to each piece.
    /// </summary>
    public static bool PieceIntact(int vertices, int indices, int expectedVertices, int expectedIndices) {
        // Vertex counts must match exactly, the indices must form whole triangles, and there must
        // not be more of them than expected.
        if (vertices != expectedVertices || indices % 3 != 0 || indices > expectedIndices) return false;
        var lostTriangles = (expectedIndices - indices) / 3.0;
        var triangles = expectedIndices / 3.0;
        // For 1000 expected triangles the limit is max(5, min(4, 20)) = 5 lost triangles. For 30
        // triangles it is max(0.15, 0.6) = 0.6, so none may be lost. For 600 it is max(3, 4) = 4.
        return lostTriangles <= Math.Max(triangles * MaxDroppedTriangles, Math.Min(4, triangles * 0.02));
    }
}
