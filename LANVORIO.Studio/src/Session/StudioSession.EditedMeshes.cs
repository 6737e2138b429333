using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Collab;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Imports a slot material from a game mesh (<see cref="GameArchiveIndex.ImportSlotMaterial"/>),
    /// reuses an equal project material or creates a new one, and applies it to the given objects'
    /// slot.
    /// </summary>
    public IReadOnlyList<string> ApplySlotMaterial(IEnumerable<string> ids, string slot, ulong mesh, string sourceSlot)
    {
        var index = Index;
        if (index is null)
        {
            Error = Loc.T("Open the game first.");
            return Array.Empty<string>();
        }

        GameArchiveIndex.ImportedMaterial imported;
        try
        {
            imported = index.ImportSlotMaterial(mesh, sourceSlot);
        }
        catch (Exception exception) when (exception is InvalidDataException or FileNotFoundException or
                                              IOException or NotSupportedException)
        {
            Error = exception.Message;
            return Array.Empty<string>();
        }

        // An equal existing material is reused, so re-importing the same slot adds no duplicate.
        // Only a newly created record is passed on to be added.
        var existing = Document.Materials.Values
                               .FirstOrDefault(material => material.Material == imported.Material);
        var record = existing ?? new ProjectMaterial(ProjectMaterial.NewId(), imported.Material.Name,
            imported.Material);
        return ApplyMaterial(ids, slot, record.Id, existing is null ? [record] : []);
    }

    /// <summary>
    /// Rebuilds the dressed mesh assets: the project-material slots of every added placement, plus
    /// the open trial on the objects it targets, are composed over each object's effective base mesh
    /// under a synthetic key (<see cref="DressedKey"/>).
    /// </summary>
    private void UpdateMaterialDressing()
    {
        var additions = Document.Project.Changes.Added;
        var materials = Document.Materials;
        var trial = _trial;
        // Skips only when the overlay, materials and trial are the same instances, and no dressing
        // waits on a newer mesh revision. Changes are detected by reference, not by content.
        if (ReferenceEquals(additions, _dressedAdded) && ReferenceEquals(materials, _dressedMaterials) &&
            ReferenceEquals(trial, _dressedTrial) &&
            (!_dressPending || _dressedMeshRevision == _meshRevision))
        {
            return;
        }

        // A changed trial forces a world refresh even if the dressed keys end up equal.
        var force = !ReferenceEquals(trial, _dressedTrial);
        _dressedAdded = additions;
        _dressedMaterials = materials;
        _dressedTrial = trial;
        _dressedMeshRevision = _meshRevision;
        _dressPending = false;

        var targeted = new Dictionary<string, (MeshReference Mesh, SortedDictionary<string, (string, Func<SurfaceMaterial>?)> Slots)>(
            StringComparer.Ordinal);
        foreach (var placement in additions.Values)
        {
            if (placement.Materials.IsDefaultOrEmpty)
            {
                continue;
            }

            var slots = new SortedDictionary<string, (string, Func<SurfaceMaterial>?)>(StringComparer.Ordinal);
            foreach (var slotMaterial in placement.Materials)
            {
                if (materials.TryGetValue(slotMaterial.Material, out var project))
                {
                    // The fingerprint keys the slot, so objects whose materials have equal
                    // fingerprints share one dressed asset. The surface is built lazily, only when
                    // a dressing is composed.
                    slots[slotMaterial.Slot] = (MaterialDefinitions.Fingerprint(project.Material),
                        () => DefinitionSurface(project.Material, null));
                }
            }

            if (slots.Count > 0)
            {
                targeted[placement.Id] = (placement.Mesh, slots);
            }
        }

        // The open trial covers the slots it names, or else every slot of the mesh's parts, on each
        // target object that can wear materials.
        if (trial?.Surface is { } tried)
        {
            foreach (var id in trial.Ids)
            {
                if (!Document.CanWearMaterials(id, out _))
                {
                    continue;
                }

                var source = Document.TryGetObject(id);
                if (source?.Mesh is not { } mesh)
                {
                    continue;
                }

                // Objects that already carry project materials keep those slots, and the trial
                // overwrites only the slots it names. Item2 is the shared dictionary, so the
                // writes below land in the targeted entry.
                var slots = targeted.TryGetValue(id, out var existing)
                    ? existing
                    : (mesh, new SortedDictionary<string, (string, Func<SurfaceMaterial>?)>(StringComparer.Ordinal));
                // A null Slots means every distinct slot of the mesh's parts. Without an index or
                // part slots the list is empty, and the object is still dressed with no slot
                // overrides.
                foreach (var slot in trial.Slots ?? (IReadOnlyCollection<string>?)Index?.PartSlots(mesh.Hash)?
                             .Values.SelectMany(v => v).Distinct(StringComparer.Ordinal).ToArray() ?? [])
                {
                    // The trial signature goes into the key, so a new trial yields new dressings.
                    slots.Item2[slot] = ("trial:" + trial.Signature, () => tried);
                }

                targeted[id] = slots;
            }
        }

        // Key per effective base (an edited mesh resolves to its edited asset) and per slot surface.
        var wanted = new Dictionary<string, ulong>(StringComparer.Ordinal);
        var assets = new Dictionary<ulong, MeshAsset>();
        foreach (var (id, (mesh, slots)) in targeted)
        {
            var basis = _editedKeys.TryGetValue(id, out var edited) && _assets.ContainsKey(edited)
                ? edited : mesh.Hash;
            // Signature example: mesh hash 0x1f with slot "body" on material fingerprint F gives
            // "000000000000001f|body=F". An edited base inserts its SourceHash after the hash, so
            // every rebuild of the edit changes the key.
            var signature = $"{mesh.Hash:x16}|" +
                            (basis != mesh.Hash ? $"{_assets[basis].SourceHash}|" : "") +
                            string.Join("|", slots.Select(s => $"{s.Key}={s.Value.Item1}"));
            var key = DressedKey(signature);
            // Objects with equal signatures share one key and one asset.
            if (!assets.ContainsKey(key))
            {
                // Reusing last pass's dressed instance keeps reference identity, so the check
                // below raises no change for it.
                if (_dressedAssets.TryGetValue(key, out var dressed))
                {
                    assets[key] = dressed;
                }
                else if (_assets.TryGetValue(basis, out var editedAsset))
                {
                    // Composes the dressed version of the effective base from the slot surfaces.
                    var surfaces = slots.ToDictionary(s => s.Key, s => s.Value.Item2!(),
                        StringComparer.Ordinal);
                    // Custom meshes pass their edited asset as well. Other meshes pass null.
                    _projectMaterials?.Dress(key,
                        new(basis, surfaces, Index?.IsCustom(mesh.Hash) ?? false ? editedAsset : null));
                    // The copy differs from the base only by its SourceHash, which is distinct per
                    // signature.
                    assets[key] = editedAsset with
                    {
                        SourceHash = $"{editedAsset.SourceHash}+dressed:{signature}",
                    };
                    force = true;
                }
                else
                {
                    // The base mesh is not loaded yet: the next pass retries once it loads.
                    _dressPending = true;
                    // The object is left out of wanted, so it drops from the dressed keys until a
                    // later pass finds its base.
                    continue;
                }
            }

            wanted[id] = key;
        }

        // Dressings that are no longer wanted.
        foreach (var key in _dressedAssets.Keys.Where(k => !assets.ContainsKey(k)).ToArray())
        {
            _projectMaterials?.Undress(key);
            _assets.Remove(key);
            force = true;
        }

        foreach (var (key, asset) in assets)
        {
            if (!_assets.TryGetValue(key, out var current) || !ReferenceEquals(current, asset))
            {
                _assets[key] = asset;
                force = true;
            }
        }

        // Dictionary enumeration order is not defined, so both sides are sorted before comparing.
        if (!wanted.OrderBy(k => k.Key, StringComparer.Ordinal).SequenceEqual(
                _dressedKeys.OrderBy(k => k.Key, StringComparer.Ordinal)))
        {
            force = true;
        }

        _dressedAssets = assets;
        // The same dictionary instance backs DressedObjects, so it is refilled rather than
        // replaced.
        _dressedKeys.Clear();
        foreach (var (id, key) in wanted)
        {
            _dressedKeys[id] = key;
        }

        if (force)
        {
            SetWorldAssets();
            _sceneDirty = true;
        }
    }

    /// <summary>
    /// Adds the dressed assets the mesh library is missing. While a dressing is pending, the next
    /// dressing pass is forced.
    /// </summary>
    private bool AddDressedAssets()
    {
        var changed = false;
        foreach (var (key, asset) in _dressedAssets)
        {
            if (!_assets.ContainsKey(key))
            {
                _assets[key] = asset;
                changed = true;
            }
        }

        // Clearing the cached overlay fails the reference check in UpdateMaterialDressing, so the
        // next pass runs in full.
        if (_dressPending)
        {
            // A retried dressing may now be ready while its inputs are unchanged.
            _dressedAdded = null;
        }

        return changed;
    }

    /// <summary>
    /// A synthetic mesh-library key for a dressing: the FNV-1a hash of its signature with the top
    /// bit and bit 60 set.
    /// </summary>
    private static ulong DressedKey(string signature)
    {
        // The hash covers UTF-16 code units, not bytes. The multiply relies on 64-bit wraparound.
        var hash = 14695981039346656037UL;
        foreach (var character in signature)
        {
            hash ^= character;
            hash *= 1099511628211UL;
        }

        // The tag bits are OR'd onto the hash, so they do not keep dressed and edited keys apart
        // on their own.
        return hash | 1UL << 63 | 1UL << 60;
    }

    /// <summary>The dressed mesh-library key of each dressed object.</summary>
    public IReadOnlyDictionary<string, ulong> DressedObjects => _dressedKeys;

    /// <summary>Wraps a material source with a fresh edited material source and drops all edit
    /// state, so edits are rebuilt against it.</summary>
    private IMaterialSource EditedMaterials(IMaterialSource inner)
    {
        // Clearing _editedAdded makes the next UpdateMeshEdits rebuild every edit against the new
        // source.
        _edited.Clear();
        _editedKeys.Clear();
        _editSources.Clear();
        _editedAdded = null;
        return _editedMaterials = new EditedMaterialSource(inner);
    }

    /// <summary>The synthetic mesh-library key an edited object serves from: the FNV-1a hash of
    /// "mesh-edit:" and its id, with the top bit and bit 59 set.</summary>
    internal static ulong EditedKey(string id)
    {
        ulong hashValue = 14695981039346656037UL;
        var text = "mesh-edit:" + id;
        foreach (var c in text)
        {
            hashValue ^= c;
            hashValue *= 1099511628211UL;
        }

        return hashValue | 1UL << 63 | 1UL << 59;
    }

    /// <summary>A mesh file read as an editable source, cached per mesh file.</summary>
    private Task<EditableSource> EditSource(ulong hash)
    {
        if (!_editSources.TryGetValue(hash, out var source))
        {
            var index = Index;
            // The task itself is cached, failures included. A failed read is not retried until
            // EditedMaterials clears the cache.
            _editSources[hash] = source = index is null
                ? Task.FromException<EditableSource>(new InvalidOperationException("Open the game first."))
                : Task.Run(() => index.ReadEditableMesh(hash));
        }

        return source;
    }

    /// <summary>
    /// Rebuilds the edited meshes when the additions overlay, a pending source or the live edit
    /// preview changes: the committed ops are applied to the source mesh (only the appended ops when
    /// the committed list grew at its tail), the preview op on top of them.
    /// </summary>
    private void UpdateMeshEdits()
    {
        var additions = Document.Project.Changes.Added;
        if (ReferenceEquals(additions, _editedAdded) && !_editsPending && !_editPreviewChanged)
        {
            return;
        }

        _editedAdded = additions;
        _editsPending = false;
        _editPreviewChanged = false;
        var changed = false;
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var placement in additions.Values)
        {
            if (placement.MeshEdit is not { } edit)
            {
                continue;
            }

            live.Add(placement.Id);
            if (!_edited.TryGetValue(placement.Id, out var state))
            {
                _edited[placement.Id] = state = new() { Key = EditedKey(placement.Id) };
            }

            // A default ImmutableArray would throw on Length and Zip. The == checks below compare
            // backing arrays, which is reference identity.
            var ops = edit.Ops.IsDefault ? ImmutableArray<MeshEditOp>.Empty : edit.Ops;
            // The live preview applies only to the object it was made for.
            var preview = _meshEditPreview is { } past && past.Id == placement.Id ? past.Op : null;
            if (state.Asset is not null && state.SourceHash == placement.Mesh.Hash &&
                state.Ops == ops && ReferenceEquals(state.PreviewOp, preview))
            {
                continue;
            }

            var source = EditSource(placement.Mesh.Hash);
            if (!source.IsCompleted)
            {
                // Marks the pass pending, so the next call runs again even with an unchanged
                // overlay.
                _editsPending = true;
                continue;
            }

            if (!source.IsCompletedSuccessfully)
            {
                // The previous asset, if any, stays served. The faulted task stays cached, so
                // later passes report the same error.
                state.Error = source.Exception?.GetBaseException().Message ?? "The mesh could not be read.";
                continue;
            }

            state.Source = source.Result;
            try
            {
                // The committed prefix rebuilds only when the committed ops or the source changed.
                // A committed list extended at its tail keeps the existing prefix and applies only
                // the appended ops.
                var unchanged = !ReferenceEquals(state.Committed, null) &&
                    state.SourceHash == placement.Mesh.Hash &&
                    state.Ops == ops;
                if (!unchanged)
                {
                    // Extension example: committed ops [a,b,c] and new ops [a,b,c,d,e] with a, b
                    // and c the same instances apply only d and e to the existing Committed mesh.
                    var extension = !ReferenceEquals(state.Committed, null) &&
                        state.SourceHash == placement.Mesh.Hash &&
                        ops.Length > state.Ops.Length &&
                        state.Ops.Zip(ops.Take(state.Ops.Length)).All(x => ReferenceEquals(x.First, x.Second));
                    state.Committed = extension
                        ? MeshEditor.Apply(state.Committed!, ops.Skip(state.Ops.Length))
                        : MeshEditor.Apply(state.Source.Mesh, ops);
                    state.Ops = ops;
                    state.SourceHash = placement.Mesh.Hash;
                }

                state.PreviewOp = preview;
                // Committed never includes the preview, so the next preview is applied to the
                // committed mesh alone.
                var result = preview is null ? state.Committed : MeshEditor.Apply(state.Committed, [preview]);
                state.Result = result;
                // Every build gets a distinct source name.
                var copy = result.ToAsset(state.Source.Path, $"mesh-edit:{placement.Id}:{++_editGeneration}");
                state.Error = null;
                // The in-place path needs the committed mesh not rebuilt this pass and the served
                // asset still being this state's asset. Otherwise the asset is swapped, the
                // surface is re-registered and the scene is recomposed.
                if (unchanged && state.Asset is { } existing && _assets.TryGetValue(state.Key, out var served) &&
                    ReferenceEquals(served, existing) && _renderer.UpdateWorldMeshInPlace(state.Key, copy))
                {
                    // Only the preview moved and the renderer updated the served mesh in place, so
                    // the scene is not recomposed.
                    state.Asset = copy;
                    _assets[state.Key] = copy;
                    continue;
                }
                state.Asset = copy;
                _assets[state.Key] = copy;
                changed = true;
                RegisterEditedSurface(state, result, copy);
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
                                                  or ArgumentException or IndexOutOfRangeException)
            {
                // An op no longer fits the mesh: keep the last asset and report the error.
                state.Error = exception.Message;
            }
        }

        // Edited objects that left the overlay, and their mesh-library keys.
        foreach (var id in _edited.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            var state = _edited[id];
            _assets.Remove(state.Key);
            _editedMaterials?.Remove(state.Key);
            _edited.Remove(id);
            changed = true;
            // Mesh edit mode ends when its object leaves the overlay.
            if (MeshEditId == id)
            {
                EndMeshEditing();
            }
        }

        // Objects whose edit has produced an asset serve from their edited key.
        _editedKeys.Clear();
        foreach (var (id, state) in _edited)
        {
            if (state.Asset is not null)
            {
                _editedKeys[id] = state.Key;
            }
        }

        if (changed)
        {
            SetWorldAssets();
            _sceneDirty = true;
            _dressedAdded = null; // Re-dress over the new base.
            MeshEditVersion++;
        }
    }

    /// <summary>
    /// Registers an edited asset with the edited material source: the source surface of each part
    /// (or -1 when the parts cannot be matched), the parts' UVs and their vertex counts.
    /// </summary>
    private void RegisterEditedSurface(EditedState state, EditableMesh result, MeshAsset asset)
    {
        if (_editedMaterials is null || state.Source is null)
        {
            return;
        }

        // Non-empty parts map to the asset's parts by order.
        var parts = result.Parts.Where(p => p.TriangleCount > 0).ToArray();
        // Non-empty parts map to the asset's parts by position. Triangle counts [3,0,5] give two
        // parts, matched to chunks 0 and 2. A length mismatch marks every part -1.
        var slots = parts.Length == asset.Parts.Length
            ? parts.Select(p => p.Chunk >= 0 && p.Chunk < state.Source.SurfaceParts.Length
                                    ? state.Source.SurfaceParts[p.Chunk] : -1)
                   .ToArray()
            : Enumerable.Repeat(-1, asset.Parts.Length).ToArray();
        _editedMaterials.Set(state.Key, new(state.SourceHash, slots,
            asset.Parts.Select(p => p.Uv).ToArray(), asset.Parts.Select(p => p.Vertices.Length).ToArray()));
    }

    /// <summary>Adds the edited assets the mesh library is missing.</summary>
    private bool AddEditedAssets()
    {
        var changed = false;
        foreach (var state in _edited.Values)
        {
            if (state.Asset is not null && !_assets.ContainsKey(state.Key))
            {
                _assets[state.Key] = state.Asset;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>The last editing failure of an edited object, if any.</summary>
    public string? MeshEditError(string id) => _edited.TryGetValue(id, out var state) ? state.Error : null;

    /// <summary>True while the edited mesh is not built yet.</summary>
    public bool MeshEditLoading(string id) => !_edited.TryGetValue(id, out var state) || state.Result is null;

    /// <summary>The edited mesh of an object, including the live preview.</summary>
    public EditableMesh? EditedMesh(string id) => _edited.TryGetValue(id, out var state) ? state.Result : null;

    /// <summary>The editable source an edited object was built from. Null without one.</summary>
    public EditableSource? EditedSource(string id) =>
        _edited.TryGetValue(id, out var state) ? state.Source : null;

    /// <summary>The object in mesh edit mode, if any.</summary>
    public string? MeshEditId { get; private set; }

    public bool MeshEditing => MeshEditId is not null;

    /// <summary>How selection picks geometry in the mesh editor; changing it converts the current
    /// selection.</summary>
    public MeshSelectMode MeshSelectMode
    {
        get => _meshSelectMode;
        set
        {
            if (_meshSelectMode == value)
            {
                return;
            }

            // Converts first, so the conversion still sees the old mode.
            ConvertMeshSelection(value);
            _meshSelectMode = value;
            MeshEditVersion++;
        }
    }

    /// <summary>The active mesh tool; switching it drops the cut in progress.</summary>
    public MeshEditTool MeshTool
    {
        get => _meshTool;
        set
        {
            // No equality check: setting the same tool still drops the cut.
            _meshTool = value;
            _meshCut = null;
            MeshEditVersion++;
        }
    }

    public (int, int)? MeshHover { get; private set; }

    /// <summary>Bumped whenever the mesh edit state changes.</summary>
    public long MeshEditVersion { get; private set; }

    /// <summary>The edited mesh of the object in mesh edit mode.</summary>
    public EditableMesh? MeshEditResult => MeshEditId is { } id ? EditedMesh(id) : null;

    /// <summary>
    /// Enters mesh edit mode on the given object, or on the selection. Custom meshes are not edited
    /// in place.
    /// </summary>
    public bool BeginMeshEditing(string? id = null)
    {
        id ??= SelectedId;
        if (id is null)
        {
            Error = Loc.T("Select a mesh to edit.");
            return false;
        }

        var placement = Document.TryGetObject(id);
        if (placement is null)
        {
            Error = Loc.T("Unknown object.");
            return false;
        }

        if (placement.Mesh is { } mesh && (Index?.IsCustom(mesh.Hash) ?? false))
        {
            Error = Loc.T("Custom meshes are edited in their own model, not in place.");
            return false;
        }

        string? edited = null;
        if (!Apply(() => { edited = Document.BeginMeshEdit(id); }) || edited is null)
        {
            return false;
        }

        // The document may place the edit on a different object id, and the selection follows it.
        if (edited != id)
        {
            Select(edited);
        }

        MeshEditId = edited;
        MeshSelected = ImmutableArray<PartIndices>.Empty;
        MeshHover = null;
        _meshCut = null;
        _meshEditPreview = null;
        // Clearing the cached overlay forces UpdateMeshEdits to build the edited mesh.
        _editedAdded = null;
        _sceneDirty = true;
        MeshEditVersion++;
        Status = Loc.T("Editing the mesh: click faces or vertices, drag the gizmo, draw openings.");
        return true;
    }
}
