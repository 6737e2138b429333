using System; using System.Collections.Generic; using System.Collections.Immutable; using System.IO; using System.Linq; using System.Numerics; using LANVORIO.Core; using LANVORIO.Core.Terrain; using LANVORIO.Formats; using LANVORIO.Render; namespace LANVORIO.Studio.Session {internal sealed partial class StudioSession:IDisposable {
// Objects selected together, in the order they were picked: the last one is the primary.
    public IReadOnlyList<string> SelectedIds=>_selection;
    public bool IsSelected(string id)=>_selectionSet.Contains(id);

public IReadOnlyDictionary<string,PlacementTransform>? Previews=>_previews;
public PlacementTransform? Preview=>SelectedId!=null && _previews!=null && _previews.TryGetValue(SelectedId,out var preview)?preview:null;

public long SelectionVersion{get;private set;}
// Plain click: clears everything else and selects this object or clears the selection.
public void Select(string? id) { if(id==null?_selection.Count==0:_selection.Count==1&&SelectedId==id) return;
    _selection.Clear();_selectionSet.Clear(); if(id!=null){_selection.Add(id);_selectionSet.Add(id);}
    SelectionChanged(id); }

// Selects exactly these objects and forgets the rest.
public void SelectMany(IEnumerable<string> ids) { _selection.Clear();_selectionSet.Clear();
    // Empty ids and repeats are dropped, and the first occurrence keeps its place. The last
    // distinct id becomes the primary.
    foreach(var id in ids) if(!string.IsNullOrEmpty(id) && _selectionSet.Add(id)) _selection.Add(id);
    SelectionChanged(_selection.LastOrDefault()); }

// Shift+click: adds the object, or takes it back out if it was already there. The last one in the
// selection is the primary.
public void ToggleSelect(string id) { if(_selectionSet.Remove(id)) _selection.Remove(id); else { _selectionSet.Add(id); _selection.Add(id); }
    // Removing the primary makes the one picked before it primary. An emptied selection has no
    // primary.
    SelectionChanged(_selection.LastOrDefault()); }

private void SelectionChanged(string? primary) {
    // Any change of selection throws away a transform preview still in progress.
    SelectedId=primary; _previews=null; _sceneDirty=true; SelectionVersion++;
    // Selecting an object takes the selection away from an elevator.
    if(primary!=null && SelectedElevatorId!=null) { SelectedElevatorId=null; SelectedElevatorFloor=-1; _elevatorPreview=null; ElevatorVersion++; }
}
public IReadOnlyList<ScenePlacement> SelectedObjects() {
    if(_selection.Count==0) return [];
    if(_selection.Count==1) { var one=Selected; return one==null?[]:[one]; }
    // Ids no longer found in the document are dropped.
    return _selection.Select(Document.TryGetObject).OfType<ScenePlacement>().ToArray();
}
    internal ulong MeshKeyFor(string id,MeshReference mesh) {
        // An override key is used only while its asset is loaded. Otherwise the bent key or the
        // mesh hash is used.
        if(_dressedKeys.TryGetValue(id,out var k) && _assets.ContainsKey(k)) return k;
        if(_editedKeys.TryGetValue(id,out var e) && _assets.ContainsKey(e)) return e;
        return _bended.ContainsKey(id) || _bending.ContainsKey(id) ? BendedKey(id) : mesh.Hash;
    }

void AddInstance(List<RenderPlacement> instances,string id,MeshReference? mesh,PlacementTransform transform,bool selected,ImmutableArray<PlacementTransform> offsets=default,ImmutableArray<EntityPart> parts=default) {
    // Objects for which Untinted holds are never drawn highlighted.
    if(selected && Untinted(id)) selected=false;
    // An entity with parts draws each part whose mesh is loaded, and nothing else.
    if(!parts.IsDefaultOrEmpty) {
        foreach(var part in parts) { var key=DoorPartKey(part.Mesh); if(!_assets.ContainsKey(key)) continue;
            instances.Add(new RenderPlacement(id,key,transform.Apply(part.Local).ViewMatrix,selected,false,0f,part.Mesh.Appearance)); }
        return; }
    if(mesh!=null && _assets.ContainsKey(MeshKeyFor(id,mesh))) {
        if(offsets.IsDefaultOrEmpty) instances.Add(new RenderPlacement(id,MeshKeyFor(id,mesh),transform.ViewMatrix,selected,false,0,mesh.Appearance));
        else foreach(var offset in offsets) instances.Add(new RenderPlacement(id,MeshKeyFor(id,mesh),transform.Apply(offset).ViewMatrix,selected,false,0,mesh.Appearance));
    } else if(_showPlaceholders || (selected && mesh!=null)) instances.Add(Placeholder(id,transform,selected));
}

// What one sector becomes once its markers can be drawn.
private SectorRender BuildSector(SectorSnapshot sector,IReadOnlyDictionary<string,PlacementEdit> edits,IReadOnlySet<string> hidden) {
    var by=new Dictionary<ulong,List<RenderPlacement>>();var boxes=new List<RenderPlacement>();var markers=new List<MarkerEntry>();
    List<RenderDecal>? decals=null;
    HashSet<TerrainCell>? foliageCells=null;
    var terrain=Terrain;
    foreach(var p in sector.Placements) {
        if(hidden.Count!=0 && hidden.Contains(p.Id)) continue;
        if(p.Marker is DebugMarker marker) {
            var transform=p.Transform;
            // A deleted marker is skipped whole, parts included.
            if(edits.TryGetValue(p.Id,out var edit)) { if(edit.Deleted) continue;
                transform=edit.Transform??transform; }
            var entry=new MarkerEntry(p.Id,Coordinates.GameToView(transform.Position),marker,p.CanEdit,p.Element,transform.Rotation);
            markers.Add(entry);
            // A selected marker's decal is not added here.
            if(p.Decal is DecalInfo info && !_selectionSet.Contains(p.Id)) (decals??=new()).Add(GameDecal(p,info,transform,false));
            if(p.EntityParts.IsDefaultOrEmpty) continue; // a marker without parts draws nothing more
            }
        // Markers with parts reach this point too. Edited, selected and occluder placements are
        // not drawn here.
        if(!edits.ContainsKey(p.Id) && !_selectionSet.Contains(p.Id) && !p.OccluderNode) {
            // An entity is drawn by its parts; a door's parts use their own keys.
            if(!p.EntityParts.IsDefaultOrEmpty) {
                var parent=TypeKey(p.Source.NodeType); var door=p.Entity?.IsDoor==true;
                // Parts are grouped by key, so parts sharing a mesh share one list.
                foreach(var part in p.EntityParts) { var hash=door?DoorPartKey(part.Mesh):part.Mesh.Hash; if(!by.TryGetValue(hash,out var list)) by[hash]=list=new();
                    list.Add(new RenderPlacement(p.Id,hash,p.Transform.Apply(part.Local).ViewMatrix,false,false,0,part.Mesh.Appearance,parent,p.MaxStreamingDistance,false)); }
                continue;
            }
            var t=p.Transform;
            if(p.Source.NodeType=="worldFoliageNode") { // foliage follows edited ground, and is left out where that ground is gone
                // The cell is recorded whether or not the foliage is moved.
                var cell=TerrainCell.At(new(t.Position.X,t.Position.Y)); (foliageCells??=new()).Add(cell);
                if(terrain?.Effective(cell) is not null && TerrainFollow.OnEditedGround(terrain,t.Position,TerrainFollow.FoliageBelow,TerrainFollow.FoliageAbove) is {} follow) {
                    if(follow.Gone) continue;
                    t=t with{Position=t.Position+new Vector3(0,0,follow.Delta)}; }
            }
            if(p.Mesh!=null) {
                // Deformed placements get a key of their own, so each forms its own group.
                var hash=p.Deformation.IsDefaultOrEmpty?p.Mesh.Hash:BendedKey(p.Id);
                if(!by.TryGetValue(hash,out var list)) by[hash]=list=new();
                var parent=TypeKey(p.Source.NodeType);
                // A road proxy is never hidden near the camera; road proxies and terrain meshes share the last flag.
                var proxy=p.Source.NodeType=="worldRoadProxyMeshNode";
                if(p.InstanceOffsets.IsDefaultOrEmpty) list.Add(new RenderPlacement(p.Id,hash,t.ViewMatrix,false,false,proxy?0f:p.NearHideDistance,p.Mesh.Appearance,parent,p.MaxStreamingDistance,proxy||p.Source.NodeType=="worldTerrainMeshNode"));
                else foreach(var offset in p.InstanceOffsets) list.Add(new RenderPlacement(p.Id,hash,t.Apply(offset).ViewMatrix,false,false,0,p.Mesh.Appearance,parent,p.MaxStreamingDistance,false));
            }
            // The box checks the plain mesh hash, not the bent key.
            if(p.Mesh==null || !_assets.ContainsKey(p.Mesh.Hash)) boxes.Add(Placeholder(p.Id,p.Transform,false));
        }
    }
    // FoliageCells and Decals stay null when the sector has none.
    return new(){Sector=sector,ByMesh=by.ToDictionary(e=>e.Key,e=>e.Value.ToArray()),Placeholders=boxes.ToArray(),Markers=markers.ToArray(),FoliageCells=foliageCells,Decals=decals==null?null:new(decals.ToArray())};
}

/// <summary>
/// Bit 32 keeps type keys apart from the values ORed into the low bits. worldStaticMeshNode gives
/// 0x1_005A_8CF0. Unlisted types split only on whether the name contains "Proxy".
/// </summary>
static ulong TypeKey(string t) =>1UL<<32|(t switch{"worldStaticMeshNode"=>0x5A_8CF0UL,"worldInstancedMeshNode"=>0x33_C8C8UL,"worldInstancedDestructibleMeshNode" or "worldPhysicalDestructionNode"=>0xF08C33UL,"worldFoliageNode"=>0x46_B43CUL,"worldAdvertisementNode"=>0xF0D23CUL,"worldWaterPatchNode"=>0x6EB4FFUL,_=>t.Contains("Proxy")?0x8C8C8CUL:0xC878D2UL});

/// <summary>
/// Mesh key 0 with a fixed 0.25 scale; the placement's rotation and scale are ignored.
/// </summary>
static RenderPlacement Placeholder(string id,PlacementTransform transform,bool selected) => new(id,0,Matrix4x4.CreateScale(.25f)*Matrix4x4.CreateTranslation(Coordinates.GameToView(transform.Position)),selected,true);
public PlacementGrid Grid { get {
    // Built from what is drawn; while stale it is rebuilt at most once a second, or at once when empty.
    if(_gridDirty && (_now-_gridBuilt>1.0 || _grid.Count==0)) { var next=new PlacementGrid();
        // Placeholders, foliage, light-gradient meshes and meshes not yet loaded are left out, so
        // rays pass through them.
        foreach(var p in _published.SelectMany(s=>s.Groups).SelectMany(g=>g.Items)) if(!p.Placeholder && p.TypeKey!=FoliageTypeKey && !LightGradient.IsMesh(p.MeshHash) && _assets.TryGetValue(p.MeshHash,out var a)) next.Add(p.Id,a,p.Transform);
        _grid=next; _gridDirty=false; _gridBuilt=_now; }
    return _grid; } }

public void GoTo(CameraBookmark bookmark) {
    Camera.Yaw=bookmark.Yaw; Camera.Pitch=bookmark.Pitch; Camera.SetEye(Coordinates.GameToView(new Vector3(bookmark.X,bookmark.Y,bookmark.Z))); _nextPlan=0;
}
public CameraBookmark CurrentView(string name) {
    var g=Coordinates.ViewToGame(Camera.Eye); return new(name,g.X,g.Y,g.Z,Camera.Yaw,Camera.Pitch);
}
public void FrameSelection() {
    var elevator=SelectedElevator;
    if(elevator!=null) { if(SelectedElevatorFloor>=0) GoToElevatorFloor(SelectedElevatorFloor); else FrameElevator(elevator); return; }
    // Entity bounds come first, then the loaded mesh's bounds, then a 4-unit box around the stored
    // position. Only the first two follow a live preview.
    var s=Selected; if(s!=null && EntityBounds(s,Preview??s.Transform) is {} whole) Camera.Frame(whole);
    else if(s?.Mesh!=null && _assets.TryGetValue(MeshKeyFor(s.Id,s.Mesh),out var asset)) Camera.Frame((Preview??s.Transform).TransformBounds(asset.Bounds));
    else if(s!=null) { var center=Coordinates.GameToView(s.Transform.Position); Camera.Frame(new(center-new Vector3(2),center+new Vector3(2))); }
    _nextPlan=0;
}
// The bounds of every loaded part of an entity, or nothing when it has no parts loaded.
internal Bounds3? EntityBounds(ScenePlacement item,PlacementTransform transform) {
    var parts=item.Original?.EntityParts??default;
    if(parts.IsDefaultOrEmpty) return null;
    var min=new Vector3(float.PositiveInfinity); var max=new Vector3(float.NegativeInfinity);
    foreach(var part in parts) if(_assets.TryGetValue(part.Mesh.Hash,out var asset)) {
        var bounds=transform.Apply(part.Local).TransformBounds(asset.Bounds); min=Vector3.Min(min,bounds.Min); max=Vector3.Max(max,bounds.Max); }
    // When no part is loaded, min stays infinite and no bounds are returned.
    return float.IsFinite(min.X)?new Bounds3(min,max):null;
}
// The new transform of the primary and of every other editable, unlocked object selected with it.
Dictionary<string,PlacementTransform> Propagate(PlacementTransform primary) {
    var result=new Dictionary<string,PlacementTransform>();
    var primaryObject=Selected;if(primaryObject==null) return result;
    result[primaryObject.Id]=primary;
    // A locked primary moves nothing at all, not even the other selected objects.
    if(IsLocked(primaryObject.Id)) { result.Clear();Status=LockedMessage(primaryObject.Id);return result;}
    if(_selection.Count==1) return result; // nothing else is selected
    // Each other selected object follows the primary's own motion; where that cannot be expressed as a
    // transform, only the primary's change of scale is applied to it.
    Matrix4x4.Invert(primaryObject.Transform.ViewMatrix,out var oldInverse);
    // With System.Numerics row vectors, o*delta undoes the primary's old transform and applies its
    // new one, so each other object keeps its pose relative to the primary. When the primary's
    // scale goes from 2 to 3 on X, the fallback ratio is 1.5 on X.
    var delta=oldInverse*primary.ViewMatrix;var ratio=new Vector3(
        primary.Scale.X/primaryObject.Transform.Scale.X,
        primary.Scale.Y/primaryObject.Transform.Scale.Y,
        primary.Scale.Z/primaryObject.Transform.Scale.Z);
    foreach(var o in SelectedObjects())
        if(o.Id!=primaryObject.Id && o.CanEdit && !o.Deleted && !IsLocked(o.Id)) {
            try { result[o.Id]=PlacementTransform.FromViewMatrix(o.Transform.ViewMatrix*delta); }
            catch(InvalidDataException) { result[o.Id]=o.Transform with{Scale=o.Transform.Scale*ratio}; } }
    return result;
}

// A preview for the viewport, made as the gizmo acts; never stored until released.
public void PreviewTransform(PlacementTransform transform) { try { _previews=Propagate(transform.Validated()); } catch(InvalidDataException e) { Error=e.Message; } }
/// <summary>
/// The preview is cleared even when there was nothing to commit.
/// </summary>
public void CommitPreview() { if(_previews?.Count>0) Apply(()=>Document.TransformMany(_previews));_previews=null;_sceneDirty=true; }
public void CancelPreview() { _previews=null; _sceneDirty=true; }

public void SetTransform(PlacementTransform transform) { if(SelectedId is null) return; _previews=null;
    try { var all=Propagate(transform.Validated()); Apply(()=>Document.TransformMany(all)); } catch(InvalidDataException e) { Error=e.Message; } }
public void DeleteSelected() {
    if(SelectedElevator!=null) { DeleteSelectedElevator(); return; }
    var targets=EditableSelection(Loc.T("removed")).Select(o=>o.Id).ToArray();
    // The selection is cleared only when the delete went through.
    if(targets.Length!=0 && Apply(()=>Document.DeleteMany(targets))) Select(null);
}
public void DuplicateSelected() {
    if(SelectedElevator!=null) { DuplicateSelectedElevator(); return; }
    var targets=SelectedObjects().Where(o=>o.CanEdit && !o.Deleted).Select(o=>o.Id).ToArray();
    IReadOnlyList<string> created=Array.Empty<string>();
    // The copies replace the selection; the last one created becomes the primary.
    if(targets.Length!=0 && Apply(()=>created=Document.DuplicateMany(targets))) SelectMany(created);
}
/// <summary>
/// ToDictionary needs distinct ids, which the selection set keeps.
/// </summary>
public void ResetSelected() { var all=EditableSelection(Loc.T("reset")).ToDictionary(o=>o.Id,o=>o.Default);
    if(all.Count!=0) Apply(()=>Document.TransformMany(all)); }
public void DropSelectedToGround() {
    if(SelectedElevator!=null) { SnapElevatorToGround(); return; }
    var moves=new Dictionary<string,PlacementTransform>();
    foreach(var o in EditableSelection(Loc.T("dropped")).Where(o=>o.Mesh!=null)) {
        if(!_assets.TryGetValue(o.Mesh!.Hash,out var asset)) continue;
        var bounds=o.Transform.TransformBounds(asset.Bounds);
        // Cast down from just above the lowest point, skipping the object itself.
        var origin=new Vector3(bounds.Center.X,bounds.Min.Y+.05f,bounds.Center.Z);
        // The object's own id is passed so the ray does not stop on it. Objects with nothing
        // within 500 below them are left where they are.
        if(Grid.Raycast(new(origin,-Vector3.UnitY),500,o.Id) is not {} hit) continue;
        // The ray starts 0.05 above the bottom, so the gap to the surface is hit-0.05. A hit at
        // 3.05 lowers the object by 3.0 along game Z, which is the up axis here. A hit nearer than
        // 0.05 raises it.
        var lift=hit-.05f; moves[o.Id]=o.Transform with{Position=o.Transform.Position-new Vector3(0,0,lift)}; }
    if(moves.Count==0) { Status=Loc.T("No surface found below the selection."); return; }
    Apply(()=>Document.TransformMany(moves)); Status=moves.Count==1?Loc.T("Dropped to the ground."):Loc.F("Dropped {0} objects to the ground.",moves.Count);
}
/// <summary>
/// Previews are dropped because they were made from the state before the undo.
/// </summary>
public void Undo() { Document.Undo();_previews=null;_elevatorPreview=null;_sceneDirty=true;ElevatorVersion++; }
public void Redo() { Document.Redo();_previews=null;_elevatorPreview=null;_sceneDirty=true;ElevatorVersion++; }
// An imported mesh placed at the given point, lined up with what it lands on when asked.
public void AddMesh(ArchiveResource resource,Vector3 gamePosition,bool lineUp=false) {
    var transform=PlacementTransform.Identity with{Position=gamePosition};
    string? aligned=null; bool alignWait=false;
    if(lineUp && Settings.AlignPlaced) {
        // An unloaded mesh cannot be lined up yet, so the line-up is deferred.
        if(!_assets.ContainsKey(resource.Hash)) alignWait=true;
        else if(LinedUp(resource.Hash,transform,null) is {} line) { transform=line.Item1; aligned=line.Item2; }
    }
    string? id=null;
    if(Apply(()=>{id=Document.Add(new(resource.Hash,resource.Path,"default"),transform,CustomMeshes.ByHash(resource.Hash)?.Name);})) {
        Select(id);_nextPlan=0;
        Status=!string.IsNullOrEmpty(aligned)?Loc.F("Added {0}, lined up with {1} (hold Alt to place freely).",Path.GetFileName(resource.Path),aligned)
            :Loc.F("Added {0}; its geometry streams in like the rest of the world.",Path.GetFileName(resource.Path));
        // When the mesh is not loaded yet, the line-up waits for it for a while.
        _lineUpPending=alignWait?(id,resource.Hash,_now+15):null;
    }
}
// Runs one document change; a rejected change is reported instead of thrown.
private bool Apply(Action action) {
    // Success clears the last error. Other exception types are not caught here.
    try { action(); Error=""; _sceneDirty=true; return true; }
    catch(Exception e) when(e is InvalidOperationException or InvalidDataException) { Error=e.Message; return false; }
}
}}
