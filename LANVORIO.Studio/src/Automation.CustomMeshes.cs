/*
 * Runs the custom mesh automation commands against the session's custom mesh library, picking a
 * branch by the op string and returning an anonymous result with ok = true, or throwing on bad
 * input. Source preparation, analysis, import, reimport and cooking run through Task.Run, while
 * lookups, saves and deletes run inline. Analyze and import first prepare a source that may be
 * unpacked into a folder on disk. Analyze deletes that folder in a finally block, and import
 * deletes it only when a step throws. Material and rename edits save a new record and notify the
 * window, while reimport and delete notify the session with the mesh hash.
 */
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

internal sealed partial class Automation : IDisposable
{
    /// <summary>Handles the custom mesh requests: list, analyze, import, reimport, material, rename, delete and cook.</summary>
    private async Task<object> CustomMeshCommand(string op, JsonElement c, StudioSession s)
    {
        var library = s.CustomMeshes;
        switch (op)
        {
            case "api.custom.list":
                return new
                {
                    ok = true,
                    folder = library.Directory,
                    meshes = library.List().Select(m => CustomInfo(s, m)).ToArray<object>(),
                };

            case "api.custom.analyze":
            {
                // The prepared source carries Unpacked and Folder, and the cleanup below depends
                // on them.
                var source = await Task.Run(() => PrepareCustomSource(library, c));
                try
                {
                    var analysis = await Task.Run(() => AnalyzeCustomSource(library, source));
                    // Height uses the size component on the detected up axis, scaled by the
                    // detected scale. For example, a Y extent of 180 with up axis Y and scale 0.01
                    // reports 1.8.
                    var size = analysis.SourceBounds.Size;
                    // Texture keys are reduced to file names after backslashes become slashes, so
                    // "a\b.png" and "c/b.png" merge into "b.png". That entry is true only if every
                    // merged texture resolved to a non-null value.
                    return new
                    {
                        ok = true,
                        model = Path.GetFileName(analysis.ModelPath),
                        name = source.Name,
                        vertices = analysis.Vertices,
                        triangles = analysis.Triangles,
                        meshes = analysis.Meshes,
                        skinned = analysis.Skinned,
                        detected = new { scale = analysis.Detected.Scale, up_axis = analysis.Detected.UpAxis.ToString() },
                        size = A(size),
                        height = (analysis.Detected.UpAxis == CustomUpAxis.Z ? size.Z : size.Y) * analysis.Detected.Scale,
                        materials = analysis.Materials.Select(m => m.Name).ToArray(),
                        textures = analysis.Textures
                            .GroupBy(t => Path.GetFileName(t.Key.Replace('\\', '/')))
                            .ToDictionary(g => g.Key, g => g.All(t => t.Value != null)),
                        warnings = analysis.Warnings,
                        license = source.License,
                    };
                }
                finally
                {
                    // This runs whether analysis succeeds or throws. An IOException while deleting
                    // is swallowed so it cannot replace the result or the original error.
                    if (source.Unpacked)
                    {
                        try { Directory.Delete(source.Folder, true); }
                        catch (IOException) { }
                    }
                }
            }

            case "api.custom.import":
            {
                // The check runs before the source is prepared, so a missing game leaves no
                // unpacked folder behind.
                if (s.Index is null)
                    throw new InvalidOperationException("Open the game first.");
                var source = await Task.Run(() => PrepareCustomSource(library, c));
                try
                {
                    var analysis = await Task.Run(() => AnalyzeCustomSource(library, source));
                    // Settings come from the request, with the detected scale, up axis and source
                    // bounds as the base.
                    var settings = ImportSettings(c, analysis.Detected, analysis.SourceBounds);
                    var info = await Task.Run(() => ImportCustomMesh(library, source, settings));
                    return new
                    {
                        ok = true,
                        mesh = CustomInfo(s, info),
                        hint = "Place it with place_objects (asset = mesh.asset), like a game prop.",
                    };
                }
                catch
                {
                    // The folder is removed only on failure, because the success path has no
                    // deletion.
                    if (source.Unpacked)
                    {
                        try { Directory.Delete(source.Folder, true); }
                        catch (IOException) { }
                    }
                    // A bare throw rethrows the original exception with its stack trace.
                    throw;
                }
            }

            case "api.custom.reimport":
            {
                var info = FindCustomMesh(library, c);
                // Reimport analyzes the mesh already stored in the library rather than a source
                // named in the request.
                var analysis = await Task.Run(() => AnalyzeCustomMesh(library, info));
                var updated = await Task.Run(() => ReimportCustomMesh(library, info, analysis));
                s.CustomMeshChanged(updated.Hash);
                return new { ok = true, mesh = CustomInfo(s, updated) };
            }

            case "api.custom.material":
            {
                var info = FindCustomMesh(library, c);
                // A default of -1 means no index was given, which lets the material name be tried
                // instead. A name that matches nothing also leaves -1 through FindIndex, so the
                // range check below reports it.
                int index = Int(c, "index", -1);
                if (index < 0)
                {
                    var named = Str(c, "material");
                    if (named != null)
                        index = info.Materials.ToList().FindIndex(m => m.Name.Equals(named, StringComparison.OrdinalIgnoreCase));
                }
                if (index < 0 || index >= info.Materials.Length)
                    throw new ArgumentException($"No material {index}: this mesh has {info.Materials.Length}.");

                var material = info.Materials[index];
                var kind = Str(c, "kind");
                if (kind != null)
                {
                    // Parsing ignores case, and Enum.TryParse also accepts numeric strings.
                    if (!Enum.TryParse<CustomMaterialKind>(kind, true, out var parsed))
                        throw new ArgumentException("kind: Standard, Glass or Game.");
                    material = material with { Kind = parsed };
                }
                var gameMaterial = Str(c, "game_material");
                // This runs after the kind argument, so a game_material forces Kind to Game even
                // if the same request also set kind.
                if (gameMaterial != null)
                    material = material with { GameMaterial = gameMaterial, Kind = CustomMaterialKind.Game };
                if (OptColor(c, "base_color") is { } baseColor)
                    material = material with { BaseColor = baseColor };
                // Only the first three components of the parsed colour are kept, so any fourth
                // component is dropped.
                if (OptColor(c, "emissive_color") is { } emissive)
                    material = material with { EmissiveColor = new Vector3(emissive.X, emissive.Y, emissive.Z) };
                // Roughness, metalness, alpha threshold and glass opacity are clamped to 0..1,
                // emissive EV is floored at 0, and normal strength is taken as given.
                if (OptFloat(c, "roughness") is { } roughness)
                    material = material with { Roughness = Math.Clamp(roughness, 0f, 1f) };
                if (OptFloat(c, "metalness") is { } metalness)
                    material = material with { Metalness = Math.Clamp(metalness, 0f, 1f) };
                if (OptFloat(c, "normal_strength") is { } normalStrength)
                    material = material with { NormalStrength = normalStrength };
                if (OptFloat(c, "emissive_ev") is { } emissiveEv)
                    material = material with { EmissiveEV = Math.Max(0f, emissiveEv) };
                if (OptFloat(c, "alpha_threshold") is { } alphaThreshold)
                    material = material with { AlphaThreshold = Math.Clamp(alphaThreshold, 0f, 1f) };
                if (OptFloat(c, "glass_opacity") is { } glassOpacity)
                    material = material with { GlassOpacity = Math.Clamp(glassOpacity, 0f, 1f) };
                // GetBoolean throws if the JSON value is not true or false.
                if (c.TryGetProperty("alpha_cutout", out var cutout))
                    material = material with { AlphaCutout = cutout.GetBoolean() };
                if (c.TryGetProperty("double_sided", out var doubleSided))
                    material = material with { DoubleSided = doubleSided.GetBoolean() };
                if (c.TryGetProperty("flip_normal_green", out var flipGreen))
                    material = material with { FlipNormalGreen = flipGreen.GetBoolean() };
                // Each TextureArg receives the current texture as its fallback, so omitted texture
                // arguments keep their values.
                material = material with
                {
                    BaseColorTexture = TextureArg(c, info, "base_color_texture", material.BaseColorTexture),
                    RoughnessTexture = TextureArg(c, info, "roughness_texture", material.RoughnessTexture),
                    MetalnessTexture = TextureArg(c, info, "metalness_texture", material.MetalnessTexture),
                    NormalTexture = TextureArg(c, info, "normal_texture", material.NormalTexture),
                    EmissiveTexture = TextureArg(c, info, "emissive_texture", material.EmissiveTexture),
                };

                // Only the material at index is replaced in a copy of the record. The record
                // returned by Save is what gets reported and passed to the window.
                var saved = library.Save(info with { Materials = info.Materials.SetItem(index, material) });
                _window.CustomMeshEdited(saved);
                return new { ok = true, mesh = CustomInfo(s, saved) };
            }

            case "api.custom.rename":
            {
                var info = FindCustomMesh(library, c);
                var name = Str(c, "name");
                // Null and empty names are rejected, while whitespace-only names are accepted.
                if (name is not { Length: > 0 })
                    throw new ArgumentException("name is required.");
                var renamed = library.Save(info with { Name = name });
                _window.CustomMeshEdited(renamed);
                return new { ok = true, mesh = CustomInfo(s, renamed) };
            }

            case "api.custom.delete":
            {
                var info = FindCustomMesh(library, c);
                // The hash comes from the record read before the delete.
                library.Delete(info.Id);
                s.CustomMeshChanged(info.Hash);
                return new { ok = true, deleted = info.Id };
            }

            case "api.custom.cook":
            {
                var info = FindCustomMesh(library, c);
                // Sizes are whole kilobytes from integer division, so 1500 bytes reports 1 and
                // anything under 1024 reports 0.
                var files = await Task.Run(() => CookCustomMesh(library, info));
                return new
                {
                    ok = true,
                    files = files.Select(f => new { path = f.Path, kb = f.Bytes.Length / 1024 }).ToArray(),
                };
            }

            default:
                // Any op without a matching case ends here.
                throw new ArgumentException("Unknown command " + op);
        }
    }
}
