using System.Numerics;
using System.Runtime.CompilerServices;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Render;
using WolvenKit.Common.FNV1A;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Runtime occlusion: authored occluder volumes plus the meshes of instanced nodes that opted into
/// occluding, drawn as translucent fills with the feature-edge wireframe on top. The selection is
/// drawn on top of the layer, filled and brighter, and the volume under the cursor on the Occlusion
/// layer is outlined.
/// </summary>
internal sealed partial class StudioSession
{
	public bool CollisionXray { get; set; }

	public bool LayerXray
	{
		// Any layer other than Occlusion or Navigation uses the collision x-ray flag.
		get => Layer == EditLayer.Occlusion ? OccluderXray
			: Layer == EditLayer.Navigation ? NavigationXray
			: CollisionXray;
		set
		{
			if (Layer == EditLayer.Occlusion)
			{
				OccluderXray = value;
				return;
			}
			if (Layer == EditLayer.Navigation)
			{
				NavigationXray = value;
				return;
			}
			CollisionXray = value;
		}
	}

	public bool CollisionCapped => _collisionCapped;
	public bool OccluderCapped => _occluderCapped;
	public float MaxOccluderSize { get; set; }
	public long LayerDisplayVersion { get; set; }
	public string? HoverLabel { get; private set; }

	private void BuildOccluderOverlay()
	{
		// Mesh-node geometry that arrived since the last frame is part of the key, so the overlay
		// rebuilds with it.
		var arrived = false;
		while (_occluderArrivals.TryDequeue(out var pair))
		{
			_occluderMeshes[pair.Hash] = pair.Mesh;
			_occluderPending.Remove(pair.Hash);
			arrived = true;
		}
		// The version is part of the key, so newly arrived meshes rebuild the overlay.
		if (arrived) _occluderVersion++;
		// The Occlusion layer always shows occluders, even with ShowOccluders off.
		var show = ShowOccluders || Layer == EditLayer.Occlusion;
		if (!show)
		{
			// Clearing the key forces a rebuild as soon as the overlay is shown again.
			_occluderKey = default;
			_renderer.SetStaticXray(1, null, 0, true);
			_renderer.SetStaticFill(2, null, 0);
			return;
		}
		var eye = Coordinates.ViewToGame(Camera.Eye);
		// The eye is quantised to 2 m cells, so moving the camera only rebuilds on crossing a
		// cell. For example, X 3.9 gives cell 1 and X 4.1 gives cell 2.
		var wanted = (X: (int)MathF.Floor(eye.X / 2), Y: (int)MathF.Floor(eye.Y / 2), Z: (int)MathF.Floor(eye.Z / 2),
			Document.Revision, SelectionVersion, Arrivals: _occluderVersion + _assets.Count, Range: OccluderRange,
			Display: show, Heading: Heading(_occluderCapped), DisplayVersion: LayerDisplayVersion);
		if (_occluderBuild is { IsCompleted: true } finished)
		{
			_occluderBuild = null;
			if (finished.IsCompletedSuccessfully)
			{
				(_occluderLines, _occluderFills, _occluderCapped) = finished.Result;
				_occluderKey = _occluderBuildKey;
				// The result was built with the key captured at launch, but the cap is only known
				// now. Storing the heading for the actual cap keeps the stored key equal to the
				// next frame's wanted key, so a finished build does not trigger another one.
				_occluderKey.Heading = Heading(_occluderCapped);
				// Bumping the versions tells the renderer the static data changed.
				_renderer.SetStaticXray(1, _occluderLines, ++_xrayVersion, OccluderXray);
				_renderer.SetStaticFill(2, _occluderFills, ++_fillVersion);
			}
		}
		// Only one build runs at a time. If the key changes during a build, the stored key stays
		// behind the wanted one, and the next frame after completion starts another build.
		if (wanted != _occluderKey && _occluderBuild is null)
		{
			// Objects are found here, on the UI thread (the Elements snapshot is not thread safe); the
			// heavy part - sorting and cooking the wire and fill of the candidates - runs off it.
			var range2 = OccluderRange * OccluderRange;
			// Heading is measured in game space, like the eye point.
			var heading = Coordinates.ViewToGame(Camera.Eye + Camera.Forward) - eye;
			var candidates = new List<(float Distance, ShapeMesh Mesh, PlacementTransform Pose, Vector4 Color)>();
			foreach (var item in OccluderObjects())
			{
				// Selected occluders are skipped here because they are drawn on top further down.
				// This is why SelectionVersion is part of the key.
				if (_selectionSet.Contains(item.Id)) continue;
				var type = OccluderType(item);
				if (HiddenOccluderTypes.Contains(type)) continue;
				var mesh = OccluderMesh(OccluderMeshHash(item));
				if (mesh is null) continue;
				var shape = OccluderShape(mesh);
				foreach (var pose in OccluderInstances(item))
				{
					if (Vector3.DistanceSquared(pose.Position, eye) > range2) continue;
					if (MaxOccluderSize > 0 && OccluderSize(shape, pose) > MaxOccluderSize) continue;
					candidates.Add((Rank(pose.Position, eye, heading), shape, pose, OccluderColor(type)));
				}
			}
			// With a selection on the Occlusion layer the rest of the layer fades.
			var faded = FadeUnselected && Layer == EditLayer.Occlusion && _selectionSet.Count > 0;
			_occluderBuildKey = wanted;
			_occluderBuild = Task.Run<(List<DebugLine>, List<DebugTriangle>, bool)>(() =>
			{
				// The best ranked volumes fit when a dense area cannot show them all.
				candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
				var lines = new List<DebugLine>();
				var fills = new List<DebugTriangle>();
				foreach (var candidate in candidates)
				{
					// The cap is checked before each shape is added, so the list can overrun the
					// maximum by one shape's lines. Returning true marks the overlay as capped.
					if (lines.Count >= MaximumOccluderLines) return (lines, fills, true);
					AddShape(lines, fills, candidate.Mesh, candidate.Pose.GameMatrix,
						Dimmed(candidate.Color, faded ? 0.30f : 0.9f), candidate.Color, faded ? FadedAlpha : FillAlpha, eye);
				}
				return (lines, fills, false);
			});
		}
		// The selection goes on top, filled and brighter; a planned move on one shows at its
		// planned pose.
		foreach (var sel in CachedSelection())
		{
			if (sel.Deleted || !IsOccluder(sel)) continue;
			PlacementTransform previewPose = default;
			// A planned move draws the selection at its preview pose.
			var pose = _previews?.TryGetValue(sel.Id, out previewPose) == true
				? sel with { Transform = previewPose } : sel;
			AddOccluder(pose, SelectedCollision, SelectedAlpha, eye);
		}
		// Picking feedback: the volume a click on the Occlusion layer would select.
		if (Layer == EditLayer.Occlusion && _hoverShape is { } hover && !_selectionSet.Contains(hover)
			&& Document.TryGetObject(hover) is { Deleted: false } nominee && IsOccluder(nominee))
		{
			// A hovered volume that is already selected is not outlined, since it is already drawn
			// filled.
			AddOccluder(nominee, HoverOutline, HoverAlpha, eye);
		}
	}

	private void AddOccluder(ScenePlacement item, Vector4 color, float alpha, Vector3 eye)
	{
		var mesh = OccluderMesh(OccluderMeshHash(item));
		if (mesh is null) return;
		var shape = OccluderShape(mesh);
		foreach (var pose in OccluderInstances(item))
			AddShape(_renderer.OverlayLines, _renderer.OverlayFills, shape, pose.GameMatrix, color, color, alpha, eye);
	}

	private static bool IsOccluder(ScenePlacement item) =>
		item.Original?.OccluderNode == true || item.Element?.Properties.Kind == ElementKind.Occluder;

	/// <summary>Everything that can hide things: authored occluder elements and the nodes of the
	/// resident sectors flagged as occluders. A live edit of such a node (its transform, a deletion)
	/// wins over the source.</summary>
	private IEnumerable<ScenePlacement> OccluderObjects()
	{
		var modified = Document.Project.Changes.Modified;
		foreach (var sector in Document.ResidentSectors.Values)
		{
			// Occluder nodes are filtered once per sector object and cached with it.
			var occluders = _sectorOccluders.GetValue(sector, static x => x.Placements.Where(p => p.OccluderNode).ToArray());
			foreach (var original in occluders)
			{
				modified.TryGetValue(original.Id, out var edit);
				if (edit?.Deleted == true) continue;
				// A live edit's transform overrides the source transform, and deleted nodes are
				// dropped above.
				yield return new ScenePlacement(original.Id, original.Name, original.Mesh, edit?.Transform ?? original.Transform, original, false, false, original.Diagnostic);
			}
		}
		foreach (var element in Document.Project.Changes.Elements.Values)
		{
			if (element.Properties.Kind != ElementKind.Occluder) continue;
			yield return new ScenePlacement(element.Id, element.Name, null, element.Transform) { Element = element };
		}
	}

	private ulong OccluderMeshHash(ScenePlacement item) => item.Mesh?.Hash
		?? (item.Element is not null ? (ulong)FNV1A64HashAlgorithm.HashString(item.Element.Properties.Resource) : 0);
	private string OccluderType(ScenePlacement item) => item.Element?.Properties.OccluderType
		?? item.Original?.Occluder?.Type ?? item.Original?.Element?.OccluderType ?? "Default";

	/// <summary>One pose per instance of an instanced node, otherwise the object's own pose.</summary>
	private static IEnumerable<PlacementTransform> OccluderInstances(ScenePlacement item)
	{
		var offsets = item.Original?.InstanceOffsets;
		// Both a default and an empty offset array mean a single pose.
		return offsets is null or { IsDefaultOrEmpty: true }
			? [item.Transform]
			: offsets.Value.Select(o => item.Transform.Apply(o));
	}

	/// <summary>What a click on the Occlusion layer selects: the nearest occluder whose mesh the ray
	/// actually crosses, among the volumes the layer shows.</summary>
	public string? PickOccluder(Vector2 pixel, Vector2 viewport)
	{
		if (_renderer.RenderedWorldCamera is not { } frame) return null;
		var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
		var eye = Coordinates.ViewToGame(Camera.Eye);
		var range2 = OccluderRange * OccluderRange;
		string? best = null;
		var best2 = float.PositiveInfinity;
		foreach (var item in OccluderObjects())
		{
			if (HiddenOccluderTypes.Contains(OccluderType(item))) continue;
			var mesh = OccluderMesh(OccluderMeshHash(item));
			if (mesh is null) continue;
			// Only the instances the Occlusion layer shows can be candidates.
			foreach (var pose in OccluderInstances(item))
			{
				if (Vector3.DistanceSquared(pose.Position, eye) > range2) continue;
				// The same size limit the overlay uses.
				if (MaxOccluderSize > 0 && OccluderSize(OccluderShape(mesh), pose) > MaxOccluderSize) continue;
				// The pick is made in the rendered frame's origin-relative space, matching the ray
				// from that frame.
				var itemView = pose.ViewMatrix * Matrix4x4.CreateTranslation(-frame.Origin);
				// The nearest hit along the ray wins across all items and instances. Selected
				// occluders stay pickable.
				if (ScenePicking.Intersect(ray, mesh, itemView) is { } distance && distance < best2)
				{
					best2 = distance;
					best = item.Id;
				}
			}
		}
		return best;
	}

	/// <summary>Rectangle selection on the Occlusion layer: every occluder with an instance within
	/// OccluderRange whose position projects inside the rectangle.</summary>
	private List<string> OccludersInRectangle(Vector2 min, Vector2 max, CameraFrame frame, Vector2 viewport)
	{
		var eye = Coordinates.ViewToGame(Camera.Eye);
		var range2 = OccluderRange * OccluderRange;
		return OccluderObjects()
			.Where(o => OccluderInstances(o).Any(i => Vector3.DistanceSquared(i.Position, eye) <= range2
				&& ProjectView(Coordinates.GameToView(i.Position), frame, viewport) is { } pixel
				&& pixel.X >= min.X && pixel.Y >= min.Y && pixel.X <= max.X && pixel.Y <= max.Y))
			.Select(o => o.Id)
			.ToList();
	}

	/// <summary>Adds a new box or plane occluder volume with the stock mesh, 1.5 m above the given
	/// game position.</summary>
	public string? AddOccluderAt(bool plane, Vector3 gamePosition)
	{
		var properties = ElementProperties.Preset(ElementKind.Occluder, LightKind.Omni)
			with { Resource = plane ? ElementProperties.PlaneOccluder : ElementProperties.BoxOccluder };
		// A plane occluder gets a Y scale of 1, while a box is 4 × 4 × 3.
		var scale = plane ? new Vector3(4f, 1f, 3f) : new Vector3(4f, 4f, 3f);
		var newId = LANVORIO.Core.AuthoredElement.NewId();
		var name = UniqueName(plane ? Loc.T("Plane occluder") : Loc.T("Box occluder"));
		var transform = PlacementTransform.Identity with {
		Position = gamePosition + new Vector3(0f, 0f, 1.5f),
		Scale = scale };
		var element = new LANVORIO.Core.AuthoredElement(newId, name, properties, transform);
		string? id = null;
		if (Apply(() => id = Document.AddElement(element)))
		{
			Select(id);
			ElementVersion++;
			Status = Loc.F("{0} added: scale it to the volume it should hide things behind.", element.Name);
		}
		return id;
	}

	/// <summary>Sets the mesh occlusion of the selected object; a game mesh becomes a project copy.</summary>
	public string? SetMeshOccluder(MeshOccluder occluder)
	{
		var id = SelectedId;
		if (id is null) return null;
		string? result = null;
		if (Apply(() => result = Document.SetOccluder(id, occluder)))
		{
			// SetOccluder returns a different id when the game mesh was copied into the project.
			// The selection follows the copy.
			if (result != id) Select(result);
			Status = Loc.F("Mesh occlusion: {0}{1}", occluder.Type,
				result != id ? Loc.T(" (the game mesh is now a project copy of its node; Ctrl+Z restores it).") : ".");
		}
		return result;
	}

	/// <summary>Replaces an instanced occluder node with one authored occluder per instance, each
	/// carrying the node's mesh and occluder settings. Ctrl+Z restores the node.</summary>
	public int ExpandInstancedOccluder(string id)
	{
		// Returns 0 unless the id is a live occluder node with at least one instance offset.
		if (Document.TryGetObject(id) is not { Deleted: false, Original: { OccluderNode: true } source } placement
			|| source.InstanceOffsets.IsDefaultOrEmpty) return 0;
		var resource = source.Mesh?.Path ?? "";
		var settings = source.Occluder ?? new MeshOccluder("Default", 255);
		// Instances are named from 1, for example "Rock 1", "Rock 2".
		var elements = source.InstanceOffsets.Select((offset, i) => new LANVORIO.Core.AuthoredElement(LANVORIO.Core.AuthoredElement.NewId(),
			$"{source.Name} {i + 1}",
			ElementProperties.Preset(ElementKind.Occluder, LightKind.Omni) with { Resource = resource, OccluderType = settings.Type, AutohideScale = settings.AutohideScale },
			placement.Transform.Apply(offset))).ToArray();
		IReadOnlyList<string> created = [];
		if (Apply(() => created = Document.ReplaceWithElements(id, elements)))
		{
			SelectMany(created);
			ElementVersion++;
			Status = Loc.F("{0} occluders created from the instanced node (Ctrl+Z restores it).", created.Count);
		}
		return created.Count;
	}

	/// <summary>Flat shading of a triangle against the fixed light direction.</summary>
	private static Vector4 Shaded(Vector4 color, Vector3 a, Vector3 b, Vector3 c, float alpha)
	{
		var normal = Vector3.Cross(b - a, c - a);
		// Degenerate triangles get a mid shade. Otherwise light ranges from 0.5 to 1, and the
		// absolute value lights both faces the same.
		var light = normal.LengthSquared() < 1e-12f
			? 0.75f
			: 0.5f + 0.5f * MathF.Abs(Vector3.Dot(Vector3.Normalize(normal), LightDirection));
		return new Vector4(color.X * light, color.Y * light, color.Z * light, alpha);
	}

	private static Vector4 Dimmed(Vector4 color, float factor)
	{
		var dimmed = color;
		// Only alpha is scaled; RGB is kept.
		dimmed.W = color.W * factor;
		return dimmed;
	}

	/// <summary>The edges worth drawing as wire: open edges and creases between faces that are not
	/// nearly coplanar, with vertices welded at millimetre precision.</summary>
	private static int[] FeatureEdges(Vector3[] vertices, int[] triangles)
	{
		var edges = new Dictionary<long, (Vector3 Normal, int Count, bool Crease)>();
		var welded = new Dictionary<(int, int, int), int>();
		var canonical = new int[vertices.Length];
		for (var v = 0; v < vertices.Length; v++)
		{
			var point = vertices[v];
			// Vertices are welded to 1 mm cells. For example, X 1.0002 and 1.0004 both round to
			// 1000 and share one canonical vertex.
			var cell = ((int)MathF.Round(point.X * 1000f), (int)MathF.Round(point.Y * 1000f), (int)MathF.Round(point.Z * 1000f));
			if (!welded.TryGetValue(cell, out var first)) welded[cell] = first = v;
			canonical[v] = first;
		}
		for (var t = 0; t + 2 < triangles.Length; t += 3)
		{
			var a = vertices[triangles[t]];
			var b = vertices[triangles[t + 1]];
			var c = vertices[triangles[t + 2]];
			var normal = Vector3.Cross(b - a, c - a);
			// Degenerate triangles neither add nor count edges.
			if (normal.LengthSquared() < 1e-14f) continue;
			normal = Vector3.Normalize(normal);
			for (var k = 0; k < 3; k++)
			{
				var from = canonical[triangles[t + k]];
				var to = canonical[triangles[t + (k + 1) % 3]];
				// Here the weld collapsed the edge to a point.
				if (from == to) continue;
				// The edge key is order-independent: the smaller index goes in the high 32 bits
				// and the larger in the low bits. For example, 7→3 and 3→7 both give (3 << 32) |
				// 7.
				var key = from < to ? (long)from << 32 | (uint)to : (long)to << 32 | (uint)from;
				edges[key] = edges.TryGetValue(key, out var seen)
					? (seen.Normal, seen.Count + 1, seen.Crease || MathF.Abs(Vector3.Dot(seen.Normal, normal)) < 0.9f)
					: (normal, 1, false);
			}
		}
		var result = new List<int>();
		foreach (var (key, edge) in edges)
		{
			// A single use marks an open edge. An edge shared by two or more faces is only drawn
			// when it is a crease.
			if (edge.Count != 1 && !edge.Crease) continue;
			result.Add((int)(key >> 32));
			result.Add((int)(key & 0xFFFFFFFFL));
		}
		return result.ToArray();
	}

	private static ShapeMesh Cooked(CollisionMeshData mesh) =>
		CookedShapes.GetValue(mesh, static m => new ShapeMesh(m.Vertices, m.Indices, FeatureEdges(m.Vertices, m.Indices)));

	private static ShapeMesh BoxMesh(Vector3 h)
	{
		var vertices = new Vector3[8];
		for (var i = 0; i < 8; i++)
			vertices[i] = new Vector3((i & 1) == 0 ? -h.X : h.X, (i & 2) == 0 ? -h.Y : h.Y, (i & 4) == 0 ? -h.Z : h.Z);
		int[] triangles = [0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3];
		int[] edges = [0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7];
		return new ShapeMesh(vertices, triangles, edges);
	}

	/// <summary>A sphere (halfHeight 0) or capsule along X: two hemispheres of 16-segment rings, wired
	/// with the two equator rings and four meridians.</summary>
	private static ShapeMesh RoundMesh(float radius, float halfHeight)
	{
		const int Segments = 16;
		const int Steps = 5;
		var vertices = new List<Vector3>();
		var triangles = new List<int>();
		var edges = new List<int>();
		var profile = new List<(float Axis, float Radius)>();
		for (var i = 0; i <= Steps; i++)
		{
			// The first half sweeps −90° to 0° around −halfHeight and the second 0° to 90° around
			// +halfHeight. That gives 12 rings of 16 vertices, with zero-radius rings at the
			// poles.
			var angle = -MathF.PI / 2 + i * MathF.PI / 2 / Steps;
			profile.Add((-halfHeight + radius * MathF.Sin(angle), radius * MathF.Cos(angle)));
		}
		for (var i = 0; i <= Steps; i++)
		{
			var angle = i * MathF.PI / 2 / Steps;
			profile.Add((halfHeight + radius * MathF.Sin(angle), radius * MathF.Cos(angle)));
		}
		foreach (var (axis, ring) in profile)
		{
			for (var s = 0; s < Segments; s++)
			{
				var angle = s * MathF.Tau / Segments;
				vertices.Add(new Vector3(axis, ring * MathF.Cos(angle), ring * MathF.Sin(angle)));
			}
		}
		for (var r = 0; r + 1 < profile.Count; r++)
		{
			for (var s = 0; s < Segments; s++)
			{
				var a = r * Segments + s;
				var b = r * Segments + (s + 1) % Segments;
				var c = (r + 1) * Segments + s;
				var d = (r + 1) * Segments + (s + 1) % Segments;
				triangles.AddRange([a, b, d, a, d, c]);
			}
		}
		// Rings 5 and 6 are the two equators at angle 0. For a sphere they coincide.
		foreach (var ring in new[] { 5, 6 })
		{
			for (var s = 0; s < Segments; s++)
			{
				edges.Add(ring * Segments + s);
				edges.Add(ring * Segments + (s + 1) % Segments);
			}
		}
		// Segments 0, 4, 8 and 12 put a meridian every 90°.
		foreach (var meridian in new[] { 0, 4, 8, 12 })
		{
			for (var r = 0; r + 1 < profile.Count; r++)
			{
				edges.Add(r * Segments + meridian);
				edges.Add((r + 1) * Segments + meridian);
			}
		}
		return new ShapeMesh(vertices.ToArray(), triangles.ToArray(), edges.ToArray());
	}

	/// <summary>Geometry of a collision shape: primitives are built, meshes come from the cooked
	/// sector and are memoised.</summary>
	private ShapeMesh? ShapeGeometry(CollisionShape shape, ulong cookedSector) => shape.Kind switch
	{
		CollisionShapeKind.Box => BoxMesh(shape.Size),
		CollisionShapeKind.Sphere => RoundMesh(shape.Size.X, 0f),
		CollisionShapeKind.Capsule => RoundMesh(shape.Size.X, shape.Size.Y),
		_ => Cooked(cookedSector, shape.MeshHash) is { } mesh ? Cooked(mesh) : null,
	};
}
