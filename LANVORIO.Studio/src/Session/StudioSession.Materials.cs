using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>Materials are project data: edits apply to project objects, so undo and collaboration
/// cover them. Bank materials are consumed as copies; game materials are imported into the project.</summary>
internal sealed partial class StudioSession
{
    /// <summary>The live source, exposed so a material editor sees the same bytes the viewport does.
    /// Read-only by the session's own convention: a texture changes through <see cref="AddMaterialTexture"/>
    /// or a new material identity, never through the editor handing an image in.</summary>
    public IMaterialSource PreviewSource => _projectMaterials;

    /// <summary>The surface a material definition draws with, its textures resolved through the project
    /// material source. <paramref name="textureFolder"/> defaults to the bank's texture folder; the
    /// collaboration host passes the one the visiting guest's files live in, so the preview truly
    /// resolves their textures.</summary>
    public SurfaceMaterial? DefinitionSurface(CustomMaterial material, string? textureFolder = null)
    {
        // Without a game index or a material source, nothing can resolve textures, so there is no
        // surface.
        if (Index is not { } index || _projectMaterials is not { } source)
            return null;
        // A material may list several textures on one channel; ToDictionary would throw on the
        // duplicate key, so grouping keeps the first per channel.
        var own = MaterialInstances.OwnTextures(material).GroupBy(t => t.Channel)
            .ToDictionary(g => g.Key, g => g.First());
        // The bytes: the material's own folder for its files (the bank's, or the guest's while a
        // collaboration preview holds theirs).
        return index.MaterialSurface(material, "def:" + MaterialDefinitions.Fingerprint(material)
            + (textureFolder is null ? "" : ":" + textureFolder.GetHashCode().ToString("x8")), (channel, file) =>
        {
            // With no folder given, the bank's own lookup is tried first, and the bank texture
            // folder is the fallback. A given folder is used as is.
            var path = textureFolder is null ? MaterialBank.TexturePath(file) ?? Path.Combine(MaterialBank.TexturesFolder, file) : Path.Combine(textureFolder, file);
            // A channel with no own texture gets the identity transform. The texture code keeps
            // two materials reading one file from sharing a wrongly prepared image.
            return source.Texture(path, TextureCode(material, channel), own.GetValueOrDefault(channel)?.Prepare ?? (x => x), MaterialInstances.IsColorTexture(channel));
        });
    }

    // Depends on the material's DEFINITION, not its name: a resolved texture is shared by every material
    // reading it, and two materials on one file need different things — flipped for one, not the other.
    private static string TextureCode(CustomMaterial m, string channel) => channel switch
    {
        "n" => "n" + (m.FlipNormalGreen ? "1" : "0"),
        "r" => $"r{m.RoughnessChannel}{(m.InvertRoughness ? 1 : 0)}",
        "m" => $"m{m.MetalnessChannel}",
        _ => channel,
    };

    // --- Material bank (materials/) -------------------------------------------------------
    // Objects use bank materials by consuming a copy; the bank itself is managed here and edited in
    // the material settings window.

    public IReadOnlyList<MaterialAsset> BankMaterials() => MaterialBank.List();

    /// <summary>
    /// Clears Error only on success. Only the listed exceptions become an Error with a null result;
    /// any other exception propagates.
    /// </summary>
    public MaterialAsset? SaveBankMaterial(MaterialAsset asset)
    {
        try
        {
            var saved = MaterialBank.Save(asset);
            Error = "";
            return saved;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            return null;
        }
    }

    public void DeleteBankMaterial(string id)
    {
        try { MaterialBank.Delete(id); Error = ""; }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }

    /// <summary>
    /// On success Error is left as it was. The stored file name comes back, or null on a listed
    /// failure.
    /// </summary>
    public string? AddMaterialTexture(string file)
    {
        try { return MaterialBank.AddTexture(file); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { Error = ex.Message; return null; }
    }

    /// <summary>The intact material behind a slot (editably copied out of the game) into the bank. The
    /// material keeps the game's own binding, so it re-resolves correctly wherever it is consumed.</summary>
    public MaterialAsset? ImportSlotToBank(ulong mesh, string slot, bool editable, string? name = null, string category = "")
    {
        if (Index is not { } index) { Error = Loc.T("Open the game first."); return null; }
        try
        {
            var imported = index.ImportSlotMaterial(mesh, slot, editable);
            // One name feeds both the new id and the display name; with none given, the game
            // material's name is used for both.
            var saved = SaveBankMaterial(new MaterialAsset(MaterialAsset.NewId(name ?? imported.Material.Name),
                name ?? imported.Material.Name, imported.Material) { Source = imported.Source, Category = category });
            // SaveBankMaterial has already set Error on failure, so Status is written only when
            // something was saved.
            if (saved is not null)
                Status = imported.Skipped > 0
                    ? Loc.F("Material “{0}” imported into the bank ({1} value(s) of an unsupported type left to its base).", saved.Name, imported.Skipped)
                    : Loc.F("Material “{0}” imported into the bank.", saved.Name);
            return saved;
        }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException or NotSupportedException)
        { Error = ex.Message; return null; }
    }

    public MaterialAsset? ImportMaterialFileToBank(string path, bool editable, string category = "")
    {
        if (Index is not { } index) { Error = Loc.T("Open the game first."); return null; }
        try
        {
            var imported = index.ImportMaterialFile(path, editable);
            var saved = SaveBankMaterial(new MaterialAsset(MaterialAsset.NewId(imported.Material.Name),
                imported.Material.Name, imported.Material) { Source = imported.Source, Category = category });
            if (saved is not null) Status = Loc.F("Material “{0}” imported into the bank.", saved.Name);
            return saved;
        }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException or NotSupportedException)
        { Error = ex.Message; return null; }
    }

    /// <summary>To the bank: overwrites the material's bank source (renamed too) and re-links it; or,
    /// <paramref name="asNew"/>, saves under a fresh name.</summary>
    public MaterialAsset? SaveProjectMaterialToBank(string materialId, bool asNew = false)
    {
        if (!Document.Materials.TryGetValue(materialId, out var material)) return null;
        // Overwrite only when not asked for a new entry and the linked bank material still exists.
        // A dangling BankId falls through to a fresh asset.
        var existing = asNew || material.BankId is not { } id ? null : MaterialBank.Get(id);
        var asset = existing is null
            ? new MaterialAsset(MaterialAsset.NewId(material.Name), material.Name, material.Material)
                { Source = Loc.F("project “{0}”", Document.Project.Name) }
            : existing with { Name = material.Name, Material = material.Material };
        var saved = SaveBankMaterial(asset);
        // When the save kept the same bank id, no link change is applied, so overwriting adds no
        // undo step.
        if (saved is not null && material.BankId != saved.Id)
            Apply(() => Document.UpdateMaterial(material with { BankId = saved.Id }));   // bank link, the file's own history
        if (saved is not null) Status = Loc.F("Material “{0}” saved in the bank.", saved.Name);
        return saved;
    }

    // --- Materials in the project (ProjectMaterial data; custom mesh copies) -------------------

    /// <summary>An object's mesh part slots crossed with its materials: every slot appears, assigned or
    /// not (unassigned shows the mesh's own material). Empty when the mesh can't be read.</summary>
    public IReadOnlyList<(GameArchiveIndex.SlotInfo Slot, ProjectMaterial? Assigned)> SlotsOf(string id)
    {
        // An object that is missing or has no mesh has no slots.
        if (Index is not { } index || Document.TryGetObject(id)?.Mesh is not { } mesh) return [];
        IReadOnlyList<GameArchiveIndex.SlotInfo> slots;
        try { slots = index.MeshSlots(mesh.Hash, mesh.Appearance); }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException or NotSupportedException) { return []; }
        var materials = Document.Materials;
        var item = Document.TryGetObject(id)!;   // null mesh already returned above
        // If several links name one slot, the first wins. A link to a material no longer in the
        // document reads as unassigned.
        return slots.Select(s => (s,
            item.Materials.FirstOrDefault(m => m.Slot == s.Name) is { } link
                ? materials.GetValueOrDefault(link.Material) : null)).ToList();
    }

    /// <summary>Slots wear pieces of a project's OWN meshes — copies, not the game's (the game's are
    /// shared). <paramref name="reason"/> says why, when refused.</summary>
    public bool CanWearMaterials(string id, out string reason) => Document.CanWearMaterials(id, out reason);

    /// <summary>Apply a material from the bank to slots: the copy is a document material (object +
    /// bank link).</summary>
    public IReadOnlyList<string> ApplyBankMaterial(IEnumerable<string> ids, string? slot, string bankId)
    {
        if (MaterialBank.Get(bankId) is not { } asset) { Error = Loc.T("This material is no longer in the bank."); return []; }
        // A copy that no longer equals the bank state is left as it is for the objects wearing it;
        // a fresh copy is made instead.
        var existing = Document.Materials.Values.FirstOrDefault(m => m.BankId == bankId
            && m.Material == asset.Material);     // a consumer of the same state reuses its copy
        var copy = existing ?? new ProjectMaterial(ProjectMaterial.NewId(), asset.Name, asset.Material) { BankId = bankId };
        // The copy travels as an addition only when it is new, so a reused copy is never added
        // twice.
        return ApplyMaterial(ids, slot, copy.Id, existing is null ? [copy] : []);
    }

    /// <summary>Assign a project material (adding it when it comes with copies) to the given objects'
    /// slots — every slot if <paramref name="slot"/> is null. Returns the applied object ids;
    /// Status/Error describe the outcome.</summary>
    public IReadOnlyList<string> ApplyMaterial(IEnumerable<string> ids, string? slot, string? materialId = null,
        IReadOnlyList<ProjectMaterial>? add = null)
    {
        // Objects that can't wear materials are skipped; with one object, its reason becomes the error.
        var objects = ids.Distinct(StringComparer.Ordinal).ToArray();
        // Objects with the same slot list share one AssignMaterial call. Example: two objects with
        // slots a and b both land under the key "a|b".
        var groups = new Dictionary<string, (List<string> Objects, string[] Slots)>(StringComparer.Ordinal);
        var skipped = 0;
        foreach (var id in objects)
        {
            // A single-object request turns its refusal reason into the error; with several,
            // refusals are only counted.
            if (!Document.CanWearMaterials(id, out var reason)) { skipped++; if (objects.Length == 1) Error = reason; continue; }
            var names = SlotsOf(id).Select(x => x.Slot.Name).ToArray();
            // With no slot given, every slot of the object is targeted; otherwise only objects
            // that have that slot take part.
            var targets = slot is null ? names
                : names.Contains(slot, StringComparer.Ordinal) ? [slot] : [];     // ALL objects need it
            if (targets.Length == 0) { skipped++; continue; }
            var key = string.Join('|', targets);   // one mutation per slot set
            if (!groups.TryGetValue(key, out var group)) groups[key] = group = (new List<string>(), targets);
            group.Objects.Add(id);
        }
        var result = new List<string>();
        // New materials go with the first group only, so they are added once and later groups
        // refer to them.
        var first = true;
        foreach (var (members, targets) in groups.Values)
        {
            // Stays empty if Apply does not run the assignment.
            IReadOnlyList<string> done = [];
            // A failed step stops the loop; groups already applied remain applied.
            if (!Apply(() => done = Document.AssignMaterial(members, targets, materialId, first ? add : null)))
                break;
            first = false;
            result.AddRange(done);
        }
        // An error set earlier (a refusal reason or Apply's own) is kept; the generic message only
        // fills an empty Error.
        if (result.Count == 0)
        {
            if (Error.Length == 0)
                Error = Loc.T("None of the selected objects has this slot.");
            return [];
        }
        // Document order and every selected object alike; one action's several undo steps collapse
        // to one selection change.
        var applied = objects.Where(result.Contains).ToArray();
        // Selection changes only when the applied ids differ from the request, in order or in
        // count.
        if (!result.SequenceEqual(applied) || result.Count != objects.Length) SelectMany(result);
        // True when the document returned ids it was not given; those are the objects the status
        // below calls project copies.
        var someSkipped = result.Except(objects).Any();
        // The indexer relies on the material being in the document once assignment has succeeded.
        var materialName = materialId is null ? null : Document.Materials[materialId].Name;
        var verb = materialName is null
            ? slot is null ? Loc.T("Every slot wears its mesh's material again.") : Loc.F("Slot {0} wears its mesh's material again.", slot)
            : someSkipped
                ? slot is null
                    ? Loc.F("Material “{0}” on every slot of {1} object(s) (game meshes are now project copies of their nodes; Ctrl+Z restores them).", materialName, result.Count)
                    : Loc.F("Material “{0}” on slot {1} of {2} object(s) (game meshes are now project copies of their nodes; Ctrl+Z restores them).", materialName, slot, result.Count)
                : slot is null
                    ? Loc.F("Material “{0}” on every slot of {1} object(s).", materialName, result.Count)
                    : Loc.F("Material “{0}” on slot {1} of {2} object(s).", materialName, slot, result.Count);
        Status = verb + (skipped > 0 ? Loc.F(" {0} object(s) skipped (no such slot, or not a mesh that can be copied).", skipped) : "");
        // Bumped only when at least one object was assigned.
        MaterialVersion++;
        return result;
    }

    /// <summary>The slot's imported game material, as an editable project material worn by that slot —
    /// the one-click "make this material custom" route.</summary>
    public ProjectMaterial? MakeSlotMaterial(string id, string slot)
    {
        if (Index is not { } index || Document.TryGetObject(id)?.Mesh is not { } mesh) return null;
        try
        {
            // Imported editable, so the definition can be changed as a project material.
            var imported = index.ImportSlotMaterial(mesh.Hash, slot, editable: true);
            var material = new ProjectMaterial(ProjectMaterial.NewId(), imported.Material.Name, imported.Material);
            // The new material reaches the document only through this assignment; if nothing was
            // applied, it is never added and null is returned.
            return ApplyMaterial([id], slot, material.Id, [material]).Count > 0 ? material : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException or NotSupportedException)
        {
            Error = ex.Message;
            return null;
        }
    }

    /// <summary>Update a project material everywhere its objects wear it (live, one undo step).</summary>
    public void UpdateProjectMaterial(ProjectMaterial material)
    {
        if (Apply(() => Document.UpdateMaterial(material)))
        {
            MaterialVersion++;
            Status = Loc.F("Material “{0}” updated on every mesh wearing it.", material.Name);
        }
    }

    public void AddProjectMaterial(ProjectMaterial material)
    {
        if (Apply(() => Document.SetMaterials([material], "Add material"))) MaterialVersion++;
    }

    public void RemoveProjectMaterial(string id)
    {
        if (Apply(() => Document.RemoveMaterial(id)))
        {
            MaterialVersion++;
            Status = Loc.T("Material deleted; the slots wearing it wear their mesh's material again.");
        }
    }

    // --- In-UI preview (the material window's "generate and see in the viewport") ---------

    public MaterialTrial? Trial => _trial;

    /// <summary>Show <paramref name="trial"/> in the viewport; null clears it. The owner is recorded
    /// so that only it ends the trial through <see cref="EndTrial"/>.</summary>
    public void TryMaterial(MaterialTrial? trial, object? owner = null)
    {
        // The owner is recorded before the equality check, so an equal trial from a new owner
        // still changes who may end it. Clearing always drops the owner.
        _trialOwner = trial is null ? null : owner;
        // An equal trial keeps the scene cache; only a real change marks the scene for rebuild.
        if (SameTrial(trial, _trial)) return;
        _trial = trial;
        _sceneDirty = true;
    }

    /// <summary>End a trial if this owner owns it (the tool's Discard; the material window's Apply).</summary>
    public void EndTrial(object owner) { if (owner == _trialOwner) TryMaterial(null); }

    /// <summary>True while this owner's trial is the one shown (the selection tool's apply-after-trial).</summary>
    public bool TrialIs(object owner) => _trial is not null && owner == _trialOwner;

    /// <summary>Structural equality regardless of instance identity — a hover preview keeps the same
    /// (target, slot, definition) across frames, and must keep its scene cache.</summary>
    private static bool SameTrial(MaterialTrial? a, MaterialTrial? b) =>
        ReferenceEquals(a, b) || (a is not null && b is not null && a.Signature == b.Signature
            && a.Ids.SequenceEqual(b.Ids, StringComparer.Ordinal)
            && ((a.Slots is null && b.Slots is null) || (a.Slots is not null && b.Slots is not null
                && a.Slots.Order(StringComparer.Ordinal).SequenceEqual(b.Slots.Order(StringComparer.Ordinal),
                    StringComparer.Ordinal))));

    /// <summary>A trial showing a material definition on a set of objects (and optionally only some
    /// of their slots); null when the definition has no surface yet.</summary>
    public MaterialTrial? TrialOf(IReadOnlyList<string> ids, IReadOnlyCollection<string>? slots, CustomMaterial material)
    {
        // Null while the definition's textures can't be resolved yet.
        if (DefinitionSurface(material) is not { } surface) return null;
        return new MaterialTrial(ids, slots, surface, "def:" + MaterialDefinitions.Fingerprint(material));
    }

    /// <summary>The selection tool's red overlay on one slot of the given objects.</summary>
    public MaterialTrial? HighlightTrial(IReadOnlyList<string> ids, string? slot) =>
        TrialOf(ids, [slot!], Highlight);

    /// <summary>True while the current trial covers this object.</summary>
    internal bool Untinted(string id) => _trial is { } t && t.Ids.Contains(id, StringComparer.Ordinal);

    /// <summary>The object and mesh slot under a viewport pixel: the nearest drawn object that is not
    /// locked, with the slot of the hit triangle (null when the part can't be resolved). Null when
    /// nothing with a mesh is hit.</summary>
    public (string Id, string? Slot)? SlotAt(Vector2 pixel, Vector2 viewport)
    {
        // Uses the camera of the last rendered frame, so the pick matches what is on screen.
        if (_renderer.RenderedWorldCamera is not { } frame || Index is not { } index) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        // Locked objects can't be picked.
        var locked = LockedIds;
        // With no locks, the lookup into the locked set is skipped.
        var drawn = NearestDrawn(ray, frame, item => locked.Count == 0 || !locked.Contains(item.Id), false);
        if (drawn is not { } hit) return null;
        var placed = hit.Placement;
        // The hit may belong to an object no longer in the document, or one with no mesh.
        if (Document.TryGetObject(placed.Id) is not { Mesh: { } mesh })
            return null;
        // The hit PART, not just its material: one object is made of many mesh parts. Geometry that
        // isn't loaded reports no slot.
        (float Distance, int Triangle)? part = _assets.TryGetValue(placed.MeshHash, out var asset)
            ? ScenePicking.IntersectPart(ray, asset, placed.RelativeModel, placed.LodMask, PickFronts) : null;
        // An object was hit, but the part geometry isn't loaded or the ray misses it.
        if (part is null) return (placed.Id, null);
        var bindings = index.PartSlots(mesh.Hash);
        // The appearance's binding comes first, then "default", then any binding at all.
        var names = bindings?.GetValueOrDefault(mesh.Appearance)
            ?? bindings?.GetValueOrDefault("default") ?? bindings?.Values.FirstOrDefault();
        // The unsigned cast rejects a negative triangle and one past the end in a single compare.
        // Example: -1 becomes 4294967295, which no array length reaches.
        return (placed.Id, names is not null && (uint)part.Value.Triangle < names.Length ? names[part.Value.Triangle] : null);
    }

    /// <summary>Apply a game material file to slots: the document keeps one copy per game material,
    /// reused when it already has one.</summary>
    public IReadOnlyList<string> ApplyGameMaterial(IEnumerable<string> ids, string? slot, string path)
    {
        if (Index is not { } index) { Error = Loc.T("Open the game first."); return []; }
        GameArchiveIndex.ImportedMaterial imported;
        // Imported as a plain game reference, not as an editable copy.
        try { imported = index.ImportMaterialFile(path, false); }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or IOException or NotSupportedException)
        { Error = ex.Message; return []; }
        // The match is on the game material path, ignoring case, and only among Game-kind
        // materials, so each game material has at most one project copy.
        var existing = Document.Materials.Values.FirstOrDefault(m => m.Material.Kind == CustomMaterialKind.Game
            && string.Equals(m.Material.GameMaterial, imported.Material.GameMaterial, StringComparison.OrdinalIgnoreCase));
        var material = existing ?? new ProjectMaterial(ProjectMaterial.NewId(), imported.Material.Name, imported.Material);
        return ApplyMaterial(ids, slot, material.Id, existing is null ? [material] : []);
    }
}
