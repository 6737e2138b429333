using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
	public void FocusObject(string id)
	{
		if (Document.Project.Changes.Roads.TryGetValue(id, out var road))
		{
			SelectRoad(road.Id, 0);
			FrameRoad(road);
			return;
		}
		if (TrafficEdits.ContainsKey(id))
		{
			SelectLane(id, -1);
			FrameLane(id);
			return;
		}
		if (Elevators.TryGetValue(id, out var elevator))
		{
			SelectElevator(id, -1);
			FrameElevator(elevator);
			return;
		}
		if (Document.TryGetObject(id) != null)
		{
			Select(id);
			FrameSelection();
			return;
		}
		// Anything else the outliner lists is looked at from a little behind and above.
		if (OutlinerItems().FirstOrDefault(i => i.Id == id)?.Position is not { } at) return;
		var view = CurrentView("Outliner");
		// This stands 12 units behind the point along the current yaw and 8 above it. With yaw 0
		// that gives (at.X, at.Y + 12, at.Z + 8), with a pitch of 0.45 rad.
		GoTo(view with
		{
			X = at.X - 12f * MathF.Sin(view.Yaw),
			Y = at.Y + 12f * MathF.Cos(view.Yaw),
			Z = at.Z + 8f,
			Pitch = .45f,
		});
		Select(id);
	}

	public bool ShowSectorBounds { get; set; }
	public bool ShowMarkers { get => Settings.ShowMarkerIcons; set => Settings.ShowMarkerIcons = value; }
	public bool ShowCollision { get; set; }
	public string? HoverId { get; private set; }

	/// <summary>
	/// Rebuilt on SelectionVersion (which only bumps when the set really changes) and Revision, so
	/// screens that query it every frame (gizmo, highlight, caption) don't rebuild a HashSet per query.
	/// </summary>
	private IReadOnlyList<ScenePlacement> CachedSelection()
	{
		(long, long) key = (SelectionVersion, Document.Revision);
		if (key != _selectionCacheKey) { _selectionCache = SelectedObjects(); _selectionCacheKey = key; }
		return _selectionCache;
	}

	public void UpdateHover(System.Numerics.Vector2? pixel, System.Numerics.Vector2 viewport)
	{
		// Hover is cleared on every call, so a miss or an early return never leaves a stale hover.
		HoverId = null;
		_hover = null;
		if (Layer == EditLayer.Navigation)
		{
			_hoverShape = null;
			UpdateNavigationHover(pixel, viewport);
			return;
		}
		if (Layer == EditLayer.Interior)
		{
			// Volumes overlap more than most shapes, so the label says which one and how big.
			_hoverShape = pixel is { } ip ? PickInterior(ip, viewport) : null;
			HoverLabel = _hoverShape is { } eh && Elements.TryGetValue(eh, out var ev) && ev.Properties.Interior is { } itd
				? ev.Name + "\n" + DescribeInterior(itd, ev.Transform.Scale) : null;
			return;
		}
		if (Layer == EditLayer.Scene)
		{
			_hoverShape = null;
			HoverLabel = null;
		}
		else
			UpdateLayerHover(pixel, viewport);
		if (Layer == EditLayer.Collision || _hoverShape != null || pixel is not { } p ||
			_renderer.RenderedWorldCamera is not { } wcam) return;
		var r = ScenePicking.ViewRay(p, viewport, wcam.View, wcam.Projection);
		if (NearestDrawn(r, wcam) is (var hit, _))
		{
			HoverId = hit.Id;
			// The absolute matrix is stored because RelativeModel is relative to the camera
			// origin.
			_hover = (hit.MeshHash, wcam.Absolute(hit.RelativeModel));
		}
	}

	/// <summary>Three rings showing a marker's radius, the first brighter than the other two.</summary>
	private static void AddRadius(List<LANVORIO.Render.DebugLine> lines, Vector3 p, DebugMarker marker)
	{
		float r = marker.Radius;
		// Written as a negation so a NaN radius is skipped as well. Only radii strictly between
		// 0.2 and 80 are drawn.
		if (!(r > .2f && r < 80f)) return;
		Vector4 c = marker.Color with { W = .7f };
		// Each step is 2π/48 ≈ 0.131 rad, so one marker adds 48 × 3 = 144 lines.
		for (int k = 0; k < 48; k++)
		{
			float a0 = k * MathF.PI * 2 / 48, a1 = (k + 1) * MathF.PI * 2 / 48;
			for (int axis = 0; axis < 3; axis++)
				lines.Add(new(p + Ring(a0, axis, r), p + Ring(a1, axis, r),
					axis == 0 ? c : c with { W = .35f }));
		}
	}

	private void BuildOverlays()
	{
		_renderer.SceneLines.Clear();
		_renderer.OverlayLines.Clear();
		_renderer.XrayLines.Clear();
		_renderer.OverlayFills.Clear();
		if (ShowSelectionBounds)
		{
			// At most 512 selection boxes are drawn per frame.
			foreach (var obj in CachedSelection().Take(512))
			{
				var shown = obj.Deleted ? null : EntityBounds(obj, _previews != null && _previews.TryGetValue(obj.Id, out var tt) ? tt : obj.Transform);
				if (shown is { } b3)
					D3DRenderer.AddBox(_renderer.OverlayLines, b3, Matrix4x4.Identity, obj.Id == SelectedId ? PrimaryLine : SelectionLine);
				else if (!obj.Deleted && obj.Mesh != null && _assets.TryGetValue(MeshKeyFor(obj.Id, obj.Mesh), out var asset))
					D3DRenderer.AddBox(_renderer.OverlayLines, asset.Bounds,
						(_previews != null && _previews.TryGetValue(obj.Id, out var t) ? t : obj.Transform).ViewMatrix,
						obj.Id == SelectedId ? PrimaryLine : SelectionLine);
			}
			// A box is drawn for the hovered object only when it is not already selected, so
			// selected objects never get a second box.
			if (_hover is (var hh, var hm) && HoverId != null && !IsSelected(HoverId) &&
				_assets.TryGetValue(hh, out var hoverAsset))
				D3DRenderer.AddBox(_renderer.OverlayLines, hoverAsset.Bounds, hm, HoverLine);
		}
		BuildCollisionOverlay();
		BuildOccluderOverlay();
		BuildNavigationOverlay();
		BuildInteriorOverlay();
		// Light and sound radii are drawn only for selections of 1 to 64 objects.
		if (_selection.Count is > 0 and <= 64)
		{
			foreach (var render in _sectorRender.Values)
				foreach (var m in render.Markers)
					if (_selectionSet.Contains(m.Id) && m.Marker.Kind is "Light" or "Sound")
						AddRadius(_renderer.OverlayLines,
							_previews != null && _previews.TryGetValue(m.Id, out var lt) ? lt.Position.GameToView() : m.Position, m.Marker);
		}
		BuildRoadOverlay();
		BuildTrafficOverlay();
		BuildElementOverlay();
		BuildDoorOverlay();
		BuildElevatorOverlay();
		BuildMeshEditOverlay();
		if (ShowSectorBounds && Catalog != null)
		{
			// Built once and kept. When several descriptors share a sector hash, the first one
			// wins.
			_sectorBounds ??= Catalog.Descriptors.Where(d => d.HasValidBounds)
				.GroupBy(d => d.Sector.Hash).ToDictionary(g => g.Key, g => (g.First().GameBounds, g.First().Level));
			foreach (var sectorHash in Document.ResidentSectors.Keys)
				if (_sectorBounds.TryGetValue(sectorHash, out var sb))
				{
					Bounds3 bounds = sb.GameBounds;
					// GameToView can swap the sign of an axis, so the corners are re-sorted into a
					// true min and max before the box is drawn.
					System.Numerics.Vector3 a = bounds.Min.GameToView(), bPos = bounds.Max.GameToView();
					D3DRenderer.AddBox(_renderer.SceneLines,
						new Bounds3(Vector3.Min(a, bPos), Vector3.Max(a, bPos)), Matrix4x4.Identity,
						LevelLines[Math.Min(sb.Level, LevelLines.Length - 1)]);
				}
		}
	}

	/// <summary>
	/// Moves a placement so its edges line up with a nearby visible piece, and names that piece.
	/// Pieces of the same mesh are preferred, then added ones, then the original world.
	/// </summary>
	public (PlacementTransform, string)? LinedUp(ulong meshHash, PlacementTransform transform, string? self = null)
	{
		if (!_assets.TryGetValue(meshHash, out var asset) || _renderer.RenderedWorldCamera is not { } cam) return null;
		var model = cam.Relative(transform.ViewMatrix);
		var bounds = InstanceBounds.From(asset.Bounds, model);
		float reach = bounds.Extents.Length() + 3.5f;
		var neighbours = new List<EdgeAlignment.Neighbour>();
		var ids = new List<string>();
		for (int n = 0, count = _renderer.VisibleCount; n < count && neighbours.Count < 400; n++)
		{
			var other = _renderer.VisibleBounds(n);
			var extents = other.Extents;
			// Empty and very large pieces are no guide, nor is anything out of reach.
			if (extents == Vector3.Zero || MathF.Max(extents.X, MathF.Max(extents.Y, extents.Z)) > 40f ||
				Vector3.Distance(other.Center - cam.Origin, bounds.Center) > reach + extents.Length()) continue;
			if (_renderer.VisibleAt(n) is not { } drawn || drawn.Id == self || LightGradient.IsMesh(drawn.MeshHash) ||
				!_assets.TryGetValue(drawn.MeshHash, out var otherAsset)) continue;
			if (Document.TryGetObject(drawn.Id) is not { Deleted: false } placed ||
				placed.Original?.Source.NodeType == "worldFoliageNode") continue;
			neighbours.Add(new(otherAsset.Bounds, drawn.RelativeModel,
				drawn.MeshHash == meshHash ? 0 : placed.Added != null ? 1 : 2));
			ids.Add(drawn.Id);
		}
		if (EdgeAlignment.Align(asset.Bounds, model, neighbours, true) is not { } result) return null;
		// ids is filled in step with neighbours, so the aligner's neighbour index is valid in both
		// lists. Any filter added between the two Adds would break that.
		var neighbour = Document.TryGetObject(ids[result.Neighbour]);
		return (EdgeAlignment.Apply(transform, result), neighbour != null ? DisplayName(neighbour) : "");
	}

	private void LineUpPending()
	{
		if (_lineUpPending is not (var id, var hash, var dropAt)) return;
		if (_now > dropAt || Document.TryGetObject(id) is not { Added: not null } landed)
		{
			_lineUpPending = null;
			return;
		}
		// The piece stays pending until its mesh asset loads, or until the drop time passes.
		if (!_assets.ContainsKey(hash)) return;
		// Cleared before the attempt, so a placement is lined up at most once, whether or not
		// alignment succeeds.
		_lineUpPending = null;
		if (LinedUp(hash, landed.Transform, id) is (var drop, var neighbour) && Document.AmendAdded(id, drop))
		{
			_sceneDirty = true;
			Status = Loc.F("Added {0}, lined up with {1} (hold Alt to place freely).",
				landed.Name, neighbour);
		}
	}

	/// <summary>Where the drawing cursor is and what it is about to do there.</summary>
	public RoadCursor? RoadHover { get; private set; }

	/// <summary>Points in the ghost an editor is building (0 when it has none).</summary>
	public int RoadGhostPoints => _roadGhost?.Points.Length ?? 0;

	/// <summary>Index the next added point would take and the world point it would take it at, when the mode would insert.</summary>
	public (int Segment, Vector3 At)? RoadInsertHover { get; private set; }

	/// <summary>Open ends of roads and bent road pieces, cached against the revision, the resident sectors and the road set.</summary>
	private List<RoadSnapTarget> SnapTargets()
	{
		// Roads is compared by reference, so only a new road set, a new revision or a change in
		// the resident sector count rebuilds the list.
		var key = (Document.Revision, Document.ResidentSectors.Count, (object)Roads);
		if (_roadSnapTargets != null && _roadSnapTargetsKey.Item1 == key.Revision &&
			_roadSnapTargetsKey.Item2 == key.Count && _roadSnapTargetsKey.Item3 == key.Item3)
			return _roadSnapTargets;
		var targets = new List<RoadSnapTarget>();
		foreach (var road in Roads.Values)
			if (road.Points.Length >= 2)
			{
				// Travel at a start is backwards, while an end's travel leaves the road.
				targets.Add(new(road.Points[0], -RoadSpline.StartDirection(road.Points), road.Name, road.Id, true));
				targets.Add(new(road.Points[^1], RoadSpline.EndDirection(road.Points), road.Name, road.Id, false));
			}
		HashSet<string> replaced = [.. Roads.Values.SelectMany(r => r.Replaces)];
		var modified = Document.Project.Changes.Modified;
		foreach (var snapshot in Document.ResidentSectors.Values)
			foreach (var p in snapshot.Placements)
			{
				// Pieces a road of this project replaces, or that it deleted or moved, leave no ends of their own.
				if (p.Deformation.IsDefaultOrEmpty || p.Deformation.Length < 2 || p.Mesh == null ||
					!RoadBending.IsRoadPiece(p.Mesh.Path) || replaced.Contains(p.Id)) continue;
				if (modified.TryGetValue(p.Id, out var own) && (own.Deleted || own.Transform != null)) continue;
				// Deformation sits in the piece's own frame, so it goes out through the piece that carries it.
				var toGame = p.Transform.GameMatrix;
				// Matrix4x4 is a struct, so this copy can lose its translation while At keeps
				// using the full toGame. Along reads rotation when it is called, which is after
				// the next line clears it.
				var rotation = toGame;
				Vector3 At(Matrix4x4 v) => Vector3.Transform(v.Translation, toGame);
				Vector3 Along(Matrix4x4 at)
				{
					// The second row is the frame's local Y axis, taken as the direction of
					// travel. A near-zero result falls back to UnitY so Normalize never divides by
					// zero.
					var d = Vector3.TransformNormal(new(at.M21, at.M22, at.M23), rotation);
					return d.LengthSquared() < 1e-8f ? Vector3.UnitY : Vector3.Normalize(d);
				}
				rotation.Translation = Vector3.Zero;
				targets.Add(new(At(p.Deformation[0]), -Along(p.Deformation[0]), p.Name, null, true));
				targets.Add(new(At(p.Deformation[^1]), Along(p.Deformation[^1]), p.Name, null, false));
			}
		_roadSnapTargets = targets;
		_roadSnapTargetsKey = key;
		return targets;
	}

	/// <summary>Snap targets within a radius of a game point, measured across the ground plane.</summary>
	public IEnumerable<RoadSnapTarget> SnapTargetsNear(Vector3 game, float radius) =>
		SnapTargets().Where(t => Vector2.DistanceSquared(new(t.Point.X, t.Point.Y), new(game.X, game.Y)) < radius * radius);

	/// <summary>Where the next drawn point attaches: the point, its outward direction, the index it takes, and whether it extends the start or the end.</summary>
	private (Vector3 Point, Vector3? Outward, int Segment, bool Start, bool End)? DrawAnchor()
	{
		if (!RoadDrawing) return null;
		if (SelectedRoad is { } road)
		{
			int count = road.Points.Length;
			if (SelectedRoadPoint == 0 && count > 1)
				return (road.Points[0], -RoadSpline.StartDirection(road.Points), 0, true, false);
			int s = SelectedRoadPoint;
			if (s >= 0 && s < count - 1)
			{
				// A picked inner point inserts after itself, along the span around it.
				Vector3 outward = road.Points[s + 1] - road.Points[Math.Max(0, s - 1)];
				return (road.Points[s], outward.LengthSquared() > 1e-8f ? (Vector3?)Vector3.Normalize(outward) : null,
					s + 1, false, false);
			}
			return (road.Points[^1], RoadSpline.EndDirection(road.Points), count, false, true);
		}
		return _roadFirstPoint is { } hit ? (hit, _roadFirstOutward, 1, false, true) : null;
	}

	/// <summary>The world point under the cursor: a placed piece (roads aside), then the terrain.</summary>
	private Vector3? RoadGroundHit(Vector2 pixel, Vector2 viewport)
	{
		if (_renderer.RenderedWorldCamera is not { } cam) return null;
		var view = ScenePicking.ViewRay(pixel, viewport, cam.View, cam.Projection);
		// The view ray starts relative to the camera, so it is moved to absolute coordinates.
		var ray = new LANVORIO.Core.Ray3(view.Origin + cam.Origin, view.Direction);
		// Roads are left out so the cursor does not land on road geometry. Grid hits come back in
		// view space, while the terrain is queried in game space.
		if (Grid.Raycast(ray, 2500f, null, RoadPrefix) is { } d)
			return (ray.Origin + ray.Direction * d).ViewToGame();
		if (Terrain?.Raycast(ray.Origin.ViewToGame(), ray.Direction.ViewToGame(), 2500f) is { } g)
			return g;
		return null;
	}

	/// <summary>Height of the ground under a game point: placed pieces first (roads aside), then the terrain.</summary>
	private float? GroundHeightAt(Vector3 game)
	{
		var probe = game.GameToView();
		// View Y carries game height, so the probe starts 60 units above the point.
		probe.Y = game.Z + 60f;
		return Grid.Ground(probe, 0f, 800f, RoadPrefix) ?? Terrain?.HeightAt(new Vector2(game.X, game.Y));
	}
}
