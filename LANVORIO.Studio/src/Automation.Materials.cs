/*
 * Runs the studio's effects, game-sound and material commands against a StudioSession, reading
 * arguments from a JsonElement and returning anonymous objects that become the command's result.
 * The three dispatchers switch on the command name and throw ArgumentException for any name they
 * do not handle. The effects commands toggle and preview game effects and describe what a particle
 * system or effect is built from. The sound commands list, find, fire and clear the game's sound
 * events. The material commands list, create, edit, delete, import, apply and trial materials, and
 * create and update both build their material through MaterialFrom. Bad or missing arguments
 * throw, while failures the session reports come back as ok:false together with the session's
 * Error string.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using LANVORIO.Core;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

sealed partial class Automation : IDisposable
{
    /// <summary>
    /// Every branch finishes synchronously and wraps its value in a completed task, except
    /// api.fx.hover, which hands back FxHover's own task.
    /// </summary>
    Task<object?> FxApi(StudioSession s, string op, JsonElement c)
    {
        switch (op)
        {
            case "api.fx.state":
                // Returns the session's EffectsState object unchanged.
                return Task.FromResult<object?>(s.EffectsState());
            case "api.fx.play":
                // Each setting changes only when its key is present, so a call can change one
                // value alone. A range of 1000 is stored as 400 and a range of 2 as 5. The reply
                // echoes PlayEffects and EffectRange as read after the changes, and it does not
                // echo either exposure value.
                if (c.TryGetProperty("on", out var on)) _window.SetPlayEffects(on.GetBoolean());
                if (c.TryGetProperty("range", out var range)) s.EffectRange = Math.Clamp(range.GetSingle(), 5f, 400f);
                if (c.TryGetProperty("exposure", out var ev)) _window.SetEffectExposure(ev.GetSingle());
                if (c.TryGetProperty("gradient_exposure", out var gev)) _window.SetLightGradientExposure(gev.GetSingle());
                return Task.FromResult<object?>(new { ok = true, s.PlayEffects, s.EffectRange });
            case "api.fx.preview":
            {
                // A stop request returns before the path check, so stopping never needs a path.
                // PreviewEffect(null) ends the preview.
                if (c.TryGetProperty("stop", out var stop) && stop.GetBoolean())
                {
                    s.PreviewEffect(null);
                    return Task.FromResult<object?>(new { ok = true });
                }
                var path = Str(c, "path")
                    ?? throw new ArgumentException("path is required (a .particle or .effect of the game).");
                // When no game index is open, this throws the same FileNotFoundException as an
                // unknown path does.
                if (s.Index is null || !s.Index.Contains(path))
                    throw new FileNotFoundException($"The game has no {path} (search_assets finds effects and particle systems).");
                // Where it plays, in front of the camera: [x,y,z] in metres, up is +z.
                System.Numerics.Vector3? position = c.TryGetProperty("position", out var p) &&
                    p.ValueKind == JsonValueKind.Array && p.GetArrayLength() == 3
                    ? new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())
                    : null;
                // A position that is missing, not an array or not exactly three numbers long
                // becomes null without an error, and PreviewEffect then chooses the placement.
                s.PreviewEffect(path, position);
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    path,
                    note = "It plays in front of the camera until api.fx.preview stop:true; screenshot shows it."
                });
            }
            case "api.fx.choose":
                // The preview flag defaults to true when it is absent. The reply's preview field
                // is EffectPreviewPath read after ChooseVfx has run, so it shows the state
                // ChooseVfx left behind.
                var vfxPath = Str(c, "path")
                    ?? throw new ArgumentException("path is required.");
                return Task.FromResult<object?>(new
                {
                    ok = _window.ChooseVfx(vfxPath, !c.TryGetProperty("preview", out var preview) || preview.GetBoolean()),
                    preview = s.EffectPreviewPath,
                });
            case "api.fx.hover":
                return FxHover();
            case "api.fx.info":
            {
                // What a particle system or a cutscene effect is made of, so an agent
                // can say which shader, texture and module drew the thing on screen.
                var path = Str(c, "path") ?? throw new ArgumentException("path is required.");
                var index = s.Index ?? throw new InvalidOperationException("Open a game installation first.");
                // The extension check ignores case. Any path that does not end in .effect is read
                // as a particle system.
                if (path.EndsWith(".effect", StringComparison.OrdinalIgnoreCase))
                {
                    // The loop is reported as [start, length]. A loop from 2 to 5 gives [2, 3],
                    // and an effect without a loop gives null.
                    var effect = index.ReadEffect(path) ?? throw new FileNotFoundException($"No effect {path}");
                    return Task.FromResult<object?>(new
                    {
                        ok = true,
                        path,
                        duration = effect.Length,
                        loop = effect.Loop is { } l ? new[] { l.Start, l.End - l.Start } : null,
                        particles = effect.Particles.Select(p =>
                            new { name = p.Name, system = p.System, drawable = Drawable(p.Particles) }).ToArray(),
                        sounds = effect.Sounds.Select(i => new { name = i.Event, at = i.Begin }).ToArray(),
                        lights = effect.Lights.Length,
                        skipped = effect.Skipped
                    });
                }
                // A null from ReadParticleSystem becomes a FileNotFoundException, whereas Drawable
                // reports a null system as "unreadable" when it is an effect's particle entry.
                var system = index.ReadParticleSystem(path) ?? throw new FileNotFoundException($"No particle system {path}");
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    path,
                    oneShot = system.OneShot,
                    autoHideDistance = system.AutoHideDistance,
                    drawable = Drawable(system),
                    emitters = system.Emitters.Select(e => new
                    {
                        name = e.Name,
                        drawer = e.Drawer.ToString(),
                        shader = e.Material.Shader.ToString(),
                        template = e.Material.Template,
                        maxParticles = e.MaxParticles,
                        loops = e.Loops,
                        modules = e.Modules.Select(m => m.Kind.ToString()).ToArray(),
                        textures = e.Material.Textures.Values.ToArray(),
                        meshes = e.Meshes
                    }).ToArray()
                });
            }
            default:
                throw new ArgumentException($"Unknown command {op}");
        }
    }

    /// <summary>
    /// Counts the emitters whose Drawable flag is set. Three drawable emitters out of five give "3
    /// of 5 emitters".
    /// </summary>
    static string Drawable(LANVORIO.Core.Fx.FxSystem? system) => system is null ? "unreadable"
        : $"{system.Emitters.Count(e => e.Drawable)} of {system.Emitters.Length} emitters";

    /// <summary>The ms timing next to a game sound, when its behaviour nodes give one.</summary>
    static object GameSoundInfo(LANVORIO.Formats.GameAudio.GameSoundEvent e) => new
    {
        name = e.Name,
        playable = e.Playable,
        variations = e.Variations,
        looping = e.Looping,
        minDuration = e.MinDuration,
        maxDuration = e.MaxDuration,
        maxAttenuation = e.MaxAttenuation,

        tags = e.Tags,
    };

    /// <summary>
    /// The check for open sound banks runs before the switch, so every sound command fails in the
    /// same way when no game is open.
    /// </summary>
    async Task<object?> GameSoundsApi(StudioSession s, string op, JsonElement c)
    {
        var system = s.GameSounds ?? throw new InvalidOperationException("Open a game installation — this reads its sound banks (sounds/soundbanks/metadata.bnk).");
        // The default of 200 is used both as the search cap and as the Take limit in catalogue.
        int limit = Int(c, "limit", 200);
        // Mode takes precedence over query: "playable" and "looping" ignore any query. An empty
        // query string falls through to every event. Only Search receives the limit directly, and
        // catalogue trims the result again with Take.
        IEnumerable<LANVORIO.Formats.GameAudio.GameSoundEvent> ByQuery(string? mode) =>
            mode == "playable" ? system.Playable()
            : mode == "looping" ? system.Looping()
            : Str(c, "query") is { Length: > 0 } q ? system.Search(q, limit)
            : system.Events;
        switch (op)
        {
            case "api.gamesounds.catalogue":
                // total and playable describe the whole sound system whatever mode or query was
                // asked for, and looping is counted by enumerating Looping() each time.
                return new
                {
                    ok = true,
                    limit,
                    system.Note,
                    total = system.Events.Count,
                    playable = system.PlayableCount,
                    looping = system.Looping().Count(),
                    events = ByQuery(Str(c, "mode")).Take(limit).Select(GameSoundInfo).ToArray(),
                };
            case "api.gamesounds.lookup":
            {
                var name = Str(c, "name") ?? throw new ArgumentException("name is required.");
                // ok is false when nothing matches, and the count goes out alongside the events.
                var found = system.Lookup(name);
                return new { ok = found.Count > 0, found.Count, events = found.Select(GameSoundInfo).ToArray() };
            }
            case "api.gamesounds.stop":
                // Only ClearTongueAudio is called here, and the reply always reports ok:true.
                s.ClearTongueAudio();
                return new
                {
                    ok = true,
                    note = "Fired events cannot be recalled — they are the game's own sounds — but looping ones will not find one next time.",
                };
            // Unlike name, source and listener have no friendly error message. A missing property
            // or an array shorter than three elements throws from JsonElement itself before
            // PlayGameSound runs.
            case "api.gamesounds.play":
                // A name lands exactly; a substring only when it is unambiguous.
                var fired = s.PlayGameSound(
                    Str(c, "name") ?? throw new ArgumentException("name is required."),
                    new LANVORIO.Formats.GameAudio.GameSoundContext(
                        new System.Numerics.Vector3(
                            c.GetProperty("source")[0].GetSingle(),
                            c.GetProperty("source")[1].GetSingle(),
                            c.GetProperty("source")[2].GetSingle()),
                        new System.Numerics.Vector3(
                            c.GetProperty("listener")[0].GetSingle(),
                            c.GetProperty("listener")[1].GetSingle(),
                            c.GetProperty("listener")[2].GetSingle())));
                // On failure the error field repeats Status as a string; on success it is null.
                return new
                {
                    ok = fired,
                    error = fired ? null : $"{s.Status}",
                    status = s.Status,
                    note = "What the game wants this event bound to: <file>.wem are its decoded sounds; '#' names a synthesized behaviour (no file). Looping events keep playing until stopped — see api.gamesounds.stop.",
                };
            default:
                throw new ArgumentException($"Unknown command {op}");
        }
    }

    /// <summary>
    /// Turns a material into snake_case keys. Texture fields go out as roughness_map,
    /// metalness_map, normal_map and emissive_map, while MaterialFrom reads roughness_texture,
    /// metalness_texture, normal_texture and emissive_texture. Base colour is written as four
    /// numbers and emissive colour as three. A default Parameters array is replaced by an empty one
    /// because enumerating a default ImmutableArray throws.
    /// </summary>
    static object MaterialJson(CustomMaterial m) => new
    {
        kind = m.Kind.ToString(),
        base_color = new[] { m.BaseColor.X, m.BaseColor.Y, m.BaseColor.Z, m.BaseColor.W },
        base_color_texture = m.BaseColorTexture,
        roughness = m.Roughness,
        roughness_map = m.RoughnessTexture,
        roughness_channel = m.RoughnessChannel,
        invert_roughness = m.InvertRoughness,
        metalness = m.Metalness,
        metalness_map = m.MetalnessTexture,
        metalness_channel = m.MetalnessChannel,
        normal_map = m.NormalTexture,
        normal_strength = m.NormalStrength,
        flip_normal_green = m.FlipNormalGreen,
        emissive_color = new[] { m.EmissiveColor.X, m.EmissiveColor.Y, m.EmissiveColor.Z },
        emissive_ev = m.EmissiveEV,
        emissive_map = m.EmissiveTexture,
        alpha_cutout = m.AlphaCutout,
        alpha_threshold = m.AlphaThreshold,
        double_sided = m.DoubleSided,
        glass_opacity = m.GlassOpacity,
        game_material = m.GameMaterial,
        multilayer_setup = m.MultilayerSetup,
        multilayer_mask = m.MultilayerMask,
        base_material = m.BaseMaterial,
        parameters = (m.Parameters.IsDefault ? ImmutableArray<MaterialParameter>.Empty : m.Parameters)
            .Select(p => new
            {
                name = p.Name,
                type = p.Type.ToString(),
                value = ParameterValue(p),
                resource_type = p.Type == MaterialParameterType.Resource ? p.ResourceType : null,
            }).ToArray(),
    };

    /// <summary>
    /// Float and Bool give their first number, or 0 when there are none, so a Bool stored as [1]
    /// prints 1. Color and Vector give every number as an array. Every other type gives its Text.
    /// </summary>
    static object? ParameterValue(MaterialParameter p) => p.Type switch
    {
        MaterialParameterType.Float or MaterialParameterType.Bool => p.Numbers.Length > 0 ? p.Numbers[0] : 0f,
        MaterialParameterType.Color or MaterialParameterType.Vector => p.Numbers.ToArray(),
        _ => p.Text,
    };

    /// <summary>Reads a material definition: the engine's values, a resource as a game
    /// path, or a file:path to copy in. Anything left out keeps its current value.</summary>
    static CustomMaterial MaterialFrom(StudioSession s, JsonElement c, CustomMaterial basis)
    {
        // Each step below builds a new record with `with`, so the basis passed in is never
        // changed, and keys left out of the JSON keep the basis values.
        var m = basis;
        // The kind is trimmed and lowercased first, so " PBR " selects Standard. An unrecognised
        // name throws rather than keeping the old kind.
        if (Str(c, "kind") is { } kindName)
        {
            m = m with
            {
                Kind = kindName.Trim().ToLowerInvariant() switch
                {
                    "standard" or "pbr" => CustomMaterialKind.Standard,
                    "glass" => CustomMaterialKind.Glass,
                    "multilayer" or "multilayered" => CustomMaterialKind.Multilayer,
                    "game" => CustomMaterialKind.Game,
                    "instance" or "advanced" => CustomMaterialKind.Instance,
                    _ => throw new ArgumentException("kind: Standard, Glass, Multilayer, Game or Instance."),
                },
            };
        }

        // Bundles the JSON and the session into a value that is passed by ref to the V and Tex
        // calls below.
        var a = new Req { c = c, s = s };
        // base_color needs at least three numbers, and alpha defaults to 1: [1, 0, 0] becomes (1,
        // 0, 0, 1). A shorter or absent value keeps the basis colour.
        if (V("base_color", ref a) is { Length: >= 3 } bc)
            m = m with { BaseColor = new System.Numerics.Vector4(bc[0], bc[1], bc[2], bc.Length > 3 ? bc[3] : 1f) };
        // Only the first three numbers are used, so a fourth number is ignored.
        if (V("emissive_color", ref a) is { Length: >= 3 } ec)
            m = m with { EmissiveColor = new System.Numerics.Vector3(ec[0], ec[1], ec[2]) };

        // Each scalar falls back to the current value. Int receives the current channel as its
        // default, and boolean keys are read only when present. Texture keys go through Tex and
        // Keep, with the current texture as Keep's fallback.
        m = m with
        {
            Name = Str(c, "name") ?? m.Name,
            BaseColorTexture = Keep(Tex("base_color_texture", ref a), m.BaseColorTexture),
            Roughness = OptFloat(c, "roughness") ?? m.Roughness,
            RoughnessTexture = Keep(Tex("roughness_texture", ref a), m.RoughnessTexture),
            RoughnessChannel = Int(c, "roughness_channel", m.RoughnessChannel),
            InvertRoughness = c.TryGetProperty("invert_roughness", out var ir) ? ir.GetBoolean() : m.InvertRoughness,
            Metalness = OptFloat(c, "metalness") ?? m.Metalness,
            MetalnessTexture = Keep(Tex("metalness_texture", ref a), m.MetalnessTexture),
            MetalnessChannel = Int(c, "metalness_channel", m.MetalnessChannel),
            NormalTexture = Keep(Tex("normal_texture", ref a), m.NormalTexture),
            NormalStrength = OptFloat(c, "normal_strength") ?? m.NormalStrength,
            FlipNormalGreen = c.TryGetProperty("flip_normal_green", out var fg) ? fg.GetBoolean() : m.FlipNormalGreen,
            EmissiveEV = OptFloat(c, "emissive_ev") ?? m.EmissiveEV,
            EmissiveTexture = Keep(Tex("emissive_texture", ref a), m.EmissiveTexture),
            AlphaCutout = c.TryGetProperty("alpha_cutout", out var ac) ? ac.GetBoolean() : m.AlphaCutout,
            AlphaThreshold = OptFloat(c, "alpha_threshold") ?? m.AlphaThreshold,
            DoubleSided = c.TryGetProperty("double_sided", out var ds) ? ds.GetBoolean() : m.DoubleSided,
            GlassOpacity = OptFloat(c, "glass_opacity") ?? m.GlassOpacity,
            GameMaterial = Str(c, "game_material") ?? m.GameMaterial,
            MultilayerSetup = Str(c, "multilayer_setup") ?? m.MultilayerSetup,
            MultilayerMask = Str(c, "multilayer_mask") ?? m.MultilayerMask,
            BaseMaterial = Str(c, "base_material") ?? m.BaseMaterial,
        };

        // Parameters merge by name into a copy of the existing list. Each entry first removes
        // every parameter with the same name, so it replaces that parameter. remove:true stops
        // after the removal, which deletes the parameter, and a later entry with the same name
        // overrides an earlier one. A value that is not an array leaves the parameters alone.
        if (c.TryGetProperty("parameters", out var ps) && ps.ValueKind == JsonValueKind.Array)
        {
            var list = (m.Parameters.IsDefault ? ImmutableArray<MaterialParameter>.Empty : m.Parameters).ToList();
            foreach (var p in ps.EnumerateArray())
            {
                var name = Str(p, "name") ?? throw new ArgumentException("A parameter needs a name.");
                list.RemoveAll(q => q.Name == name);
                if (p.TryGetProperty("remove", out var rm) && rm.GetBoolean()) continue;
                // The type defaults to Float and is matched without regard to case.
                if (!Enum.TryParse(Str(p, "type") ?? "Float", true, out MaterialParameterType type))
                    throw new ArgumentException("type: Float, Color, Vector, Resource, Name or Bool.");
                // The return value is ignored. A missing value leaves the element undefined, which
                // falls through to the default branch below.
                p.TryGetProperty("value", out var value);
                var param = new MaterialParameter(name, type)
                {
                    ResourceType = Str(p, "resource_type") ?? "ITexture",
                };
                // The order of the arms matters. A Resource string that names an existing file is
                // copied in through AddMaterialTexture and stored as "file:" plus the returned
                // string, and the copy throws with s.Error if it fails. Any other string is kept
                // as text. [1, 0.5, 0, 1] becomes four numbers and true becomes [1]. A missing
                // value becomes NumberCount(type) zeros.
                param = value.ValueKind switch
                {
                    JsonValueKind.Array => param with { Numbers = [.. value.EnumerateArray().Select(x => x.GetSingle())] },
                    JsonValueKind.Number => param with { Numbers = [value.GetSingle()] },
                    JsonValueKind.True or JsonValueKind.False => param with { Numbers = [value.GetBoolean() ? 1f : 0f] },
                    JsonValueKind.String when type == MaterialParameterType.Resource &&
                                              value.GetString() is { } img && File.Exists(img) =>
                        param with { Text = "file:" + (s.AddMaterialTexture(img)
                            ?? throw new InvalidDataException(s.Error)) },
                    JsonValueKind.String => param with { Text = value.GetString() ?? "" },
                    _ => param with { Numbers = [.. Enumerable.Repeat(0f, MaterialParameter.NumberCount(type))] },
                };
                // Each parameter is validated on its own before it joins the list.
                list.Add(param.Validated());
            }
            // Parameters left untouched keep their order, and new or replaced ones follow them in
            // request order.
            m = m with { Parameters = [.. list] };
        }
        return m;
    }

    /// <summary>
    /// Every case returns a completed task. Ids and slots are read from the same JSON keys across
    /// the cases, and ids are resolved against the project first in update, delete and try.
    /// </summary>
    Task<object?> Materials(StudioSession s, string op, JsonElement c)
    {
        switch (op)
        {
            case "api.materials.bank":
                // Lists every bank entry with its metadata and its material in MaterialJson form,
                // together with the bank's Root.
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    s.MaterialBank.Root,
                    materials = s.BankMaterials().Select(a => new
                    {
                        a.Id,
                        a.Name,
                        a.Category,
                        a.Source,
                        a.Tags,
                        a.Version,
                        material = MaterialJson(a.Material),
                    }).ToArray(),
                });
            case "api.materials.project":
                // Sorts materials by name with ordinal comparison, so "B" sorts before "a". Each
                // dressed-object value is printed as 16 lowercase hex digits, so 255 becomes
                // "00000000000000ff".
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    materials = s.Document.Materials.Values.OrderBy(m => m.Name, StringComparer.Ordinal)
                        .Select(m => new
                        {
                            m.Id,
                            m.Name,
                            m.BankId,
                            objects = s.Document.ObjectsWearing(m.Id).ToArray(),
                            material = MaterialJson(m.Material),
                        }).ToArray(),
                    dressed = s.DressedObjects.ToDictionary(p => p.Key, p => p.Value.ToString("x16")),
                });
            case "api.materials.slots":
            {
                var id = Str(c, "id") ?? throw new ArgumentException("id is required.");
                // Slots are listed even when the object cannot wear materials, and whyNot is
                // returned only in that case.
                var wearable = s.CanWearMaterials(id, out var whyNot);
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    id,
                    wearable,
                    reason = wearable ? null : whyNot,
                    slots = s.SlotsOf(id).Select(x => new
                    {
                        slot = x.Slot.Name,
                        material = x.Slot.Material,
                        local = x.Slot.Local,
                        parts = x.Slot.Parts,
                        project_material = x.Assigned?.Id,
                        name = x.Assigned?.Name,
                    }).ToArray(),
                });
            }
            case "api.materials.texture":
            {
                // A null result from AddMaterialTexture becomes an exception carrying s.Error.
                var path = Str(c, "path") ?? throw new ArgumentException("path is required.");
                return Task.FromResult<object?>(new
                {
                    ok = true,
                    hash = s.AddMaterialTexture(path) ?? throw new InvalidDataException(s.Error),
                });
            }
            case "api.materials.create":
            {
                // The gray base colour of 0.75 and roughness of 0.5 are set before the JSON is
                // layered on, so the request can override both. The name also defaults to
                // "Material".
                var name = Str(c, "name") ?? "Material";
                var material = MaterialDefinitions.Validated(MaterialFrom(s, c, new CustomMaterial(name)
                {
                    BaseColor = new System.Numerics.Vector4(0.75f, 0.75f, 0.75f, 1),
                    Roughness = 0.5f,
                }));
                // Only the exact string "project" targets the document, and any other value, or
                // none, saves to the bank. For the project, ok is judged by s.Error being empty
                // after the call.
                if (Str(c, "target") == "project")
                {
                    var project = new ProjectMaterial(ProjectMaterial.NewId(), name, material);
                    s.AddProjectMaterial(project);
                    return Task.FromResult<object?>(new { ok = s.Error.Length == 0, error = s.Error, id = project.Id });
                }
                // The bank id comes from MaterialAsset.NewId(name), and the category defaults to
                // an empty string.
                var saved = s.SaveBankMaterial(new MaterialAsset(MaterialAsset.NewId(name), name, material)
                {
                    Category = Str(c, "category") ?? "",
                }) ?? throw new InvalidDataException(s.Error);
                return Task.FromResult<object?>(new { ok = true, id = saved.Id });
            }
            case "api.materials.update":
            {
                // Edits a project material or a bank entry alike — the id decides which.
                var id = Str(c, "id") ?? throw new ArgumentException("id is required.");
                // When an id exists in both places, the project material wins. Only this branch
                // passes the result through MaterialDefinitions.Validated.
                if (s.Document.Materials.TryGetValue(id, out var project))
                {
                    s.UpdateProjectMaterial(project with
                    {
                        Name = Str(c, "name") ?? project.Name,
                        Material = MaterialDefinitions.Validated(MaterialFrom(s, c, project.Material)),
                    });
                    return Task.FromResult<object?>(new { ok = s.Error.Length == 0, error = s.Error, id });
                }
                // A bank edit returns the saved version. A null result from SaveBankMaterial
                // throws with s.Error.
                var asset = s.MaterialBank.Get(id) ?? throw new KeyNotFoundException($"No material {id} in the bank or the project.");
                var saved = s.SaveBankMaterial(asset with
                {
                    Name = Str(c, "name") ?? asset.Name,
                    Category = Str(c, "category") ?? asset.Category,
                    Material = MaterialFrom(s, c, asset.Material),
                }) ?? throw new InvalidDataException(s.Error);
                return Task.FromResult<object?>(new { ok = true, id = saved.Id, version = saved.Version });
            }
            case "api.materials.delete":
            {
                var id = Str(c, "id") ?? throw new ArgumentException("id is required.");
                // Project first, otherwise the bank. Success is judged only by s.Error being empty
                // afterwards.
                if (s.Document.Materials.ContainsKey(id)) s.RemoveProjectMaterial(id);
                else s.DeleteBankMaterial(id);
                return Task.FromResult<object?>(new { ok = s.Error.Length == 0, error = s.Error });
            }
            case "api.materials.import":
            {
                // `editable` keeps the original as a live base; off, the
                // parameters are read out and travel as values.
                var editable = !c.TryGetProperty("editable", out var ed) || ed.GetBoolean();
                var category = Str(c, "category") ?? "";
                MaterialAsset? asset;
                // A path takes precedence, and id and slot are read only when no path is given.
                if (Str(c, "path") is { } path)
                {
                    asset = s.ImportMaterialFileToBank(path, editable, category);
                }
                else
                {
                    var id = Str(c, "id") ?? throw new ArgumentException("path (a .mi/.mt) or id and slot are required.");
                    // The object must exist and carry a Mesh, and its Hash identifies the mesh
                    // whose slot is imported.
                    var mesh = s.Document.TryGetObject(id)?.Mesh
                        ?? throw new KeyNotFoundException($"No mesh object {id}");
                    asset = s.ImportSlotToBank(mesh.Hash,
                        Str(c, "slot") ?? throw new ArgumentException("slot is required."),
                        editable, Str(c, "name"), category);
                }
                // The cast to object lets the two different anonymous types share one conditional
                // expression.
                return Task.FromResult<object?>(asset is not null
                    ? new { ok = true, id = asset.Id, name = asset.Name, material = MaterialJson(asset.Material) }
                    : (object)new { ok = false, error = s.Error });
            }
            case "api.materials.apply":
            {
                // A slot of "*" or no slot becomes null, which passes no slot name. With
                // restore:true no material is read. A source starting with "m:" is treated as a
                // project material id, and any other source as a bank id. ok means at least one
                // thing changed.
                var ids = Ids(c);
                var slot = Str(c, "slot") is { } sl && sl != "*" ? sl : null;
                var restore = c.TryGetProperty("restore", out var rs) && rs.GetBoolean();
                var source = restore
                    ? null
                    : Str(c, "material") ?? throw new ArgumentException("material (a bank id or a project m: id) or restore:true is required.");
                var changed = source is null ? s.ApplyMaterial(ids, slot)
                    : source.StartsWith("m:", StringComparison.Ordinal)
                        ? s.ApplyMaterial(ids, slot, source)
                        : s.ApplyBankMaterial(ids, slot, source);
                return Task.FromResult<object?>(new { ok = changed.Count > 0, s.Error, s.Status, changed });
            }
            case "api.materials.try":
            {
                // clear:true ends any trial and returns before ids or a material are read.
                if (c.TryGetProperty("clear", out var clear) && clear.GetBoolean())
                {
                    s.TryMaterial(null);
                    return Task.FromResult<object?>(new { ok = true });
                }
                var ids = Ids(c);
                var slot = Str(c, "slot") is { } sl && sl != "*" ? sl : null;
                var materialId = Str(c, "material")
                    ?? throw new ArgumentException("material (a bank id, a project m: id or a game .mi/.mt path) is required.");
                // Resolution runs in order: project materials, then the bank, then a game .mi/.mt
                // file through the index. If none resolves, or no index is open, it throws
                // KeyNotFoundException.
                var material = s.Document.Materials.TryGetValue(materialId, out var projectMaterial) ? projectMaterial.Material
                    : s.MaterialBank.Get(materialId)?.Material ?? s.Index?.ImportMaterialFile(materialId, false).Material
                    ?? throw new KeyNotFoundException($"No material {materialId}");
                // A single slot is wrapped in a one-element array, and null passes no slot filter.
                var trial = s.TrialOf(ids, slot is null ? null : new[] { slot }, material) ?? throw new InvalidDataException("This material cannot be drawn.");
                // The trial is registered with _materialTrialOwner, and its Signature is returned.
                s.TryMaterial(trial, _materialTrialOwner);
                return Task.FromResult<object?>(new { ok = true, signature = trial.Signature });
            }
            case "api.materials.slot_at":
            {
                // Fractions of the viewport, so the agent does not need to know the
                // window size; `pixel` is accepted too.
                var size = _window.ViewportPixels();
                // pixel takes precedence over fraction, and with neither the centre is used. A
                // 1920×1080 viewport with fraction [0.25, 0.5] gives the point (480, 540).
                System.Numerics.Vector2 point = c.TryGetProperty("pixel", out var px)
                    ? new System.Numerics.Vector2(px[0].GetSingle(), px[1].GetSingle())
                    : c.TryGetProperty("fraction", out var fr)
                        ? size * new System.Numerics.Vector2(fr[0].GetSingle(), fr[1].GetSingle())
                        : size / 2;
                // ok is false when no slot lies under the point, and id and slot are then null.
                var slot = s.SlotAt(point, size);
                return Task.FromResult<object?>(new { ok = slot.HasValue, id = slot?.Id, slot = slot?.Slot });
            }
            default:
                throw new ArgumentException($"Unknown command {op}");
        }
    }
}
