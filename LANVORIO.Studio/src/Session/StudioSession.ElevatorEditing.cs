/*
 * Lets the user edit the selected elevator, draws elevator outlines into the overlay, and picks
 * and steps the particle effects near the camera. Elevator edits go through EditElevator,
 * CommitElevator or Apply, which return whether the edit took effect; selection and status only
 * change on success. A gizmo drag runs ElevatorGizmo, then PreviewElevatorGizmo on each move (it
 * writes _elevatorPreview and marks the scene dirty), then CommitElevatorPreview or
 * CancelElevatorPreview. For effects, UpdateEffects runs each frame and calls ScanEffects every
 * quarter second to choose the nearest effects, which LoadEffect reads in the background.
 * Positions cross between game and view space through Coordinates.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session
{
    internal sealed partial class StudioSession : IDisposable
    {
        /// <summary>Change the number of stops, spreading them evenly from the ground.</summary>
        public void SetElevatorFloors(int count, float spacing)
        {
            // Does nothing unless an elevator is selected and still exists.
            if (SelectedElevatorId is not { } id || !Elevators.TryGetValue(id, out var e)) return;
            // The floor count must be from 2 to MaxFloors inclusive.
            if (count < 2 || count > ElevatorDefinition.MaxFloors) { Error = Loc.F("Between 2 and {0} floors.", ElevatorDefinition.MaxFloors); return; }
            // Written as a negated >= so that a NaN spacing is rejected too. The total rise,
            // spacing times (count - 1), must not exceed MaxHeight.
            if (!(spacing >= ElevatorDefinition.MinFloorGap) || spacing * (count - 1) > ElevatorDefinition.MaxHeight) { Error = Loc.F("Floors are at least {0:0.0} m apart (and {1:0} m in all).", ElevatorDefinition.MinFloorGap, ElevatorDefinition.MaxHeight); return; }
            // Existing stops keep their names and other fields and only get the new height; any
            // extra stops get default names. For example, 3 floors at 4 m give heights 0, 4 and 8.
            var floors = Enumerable.Range(0, count).Select(i => i < e.Floors.Length
                ? e.Floors[i] with { Height = i * spacing }
                : new ElevatorFloor(i * spacing, ElevatorDefinition.DefaultFloorName(i))).ToArray();
            // The start floor is clamped so it stays a valid index when the count shrinks.
            if (CommitElevator(e.WithFloors(floors, Math.Min(e.StartFloor, count - 1)), Loc.T("Set floors")))
            {
                // The old floor selection may no longer exist, so it is cleared.
                SelectedElevatorFloor = -1;
                Status = Loc.F("{0} floors, {1:0.0#} m apart.", count, spacing);
            }
        }

        /// <summary>Rename and re-level the stops (dragging a number in the list) as one edit.</summary>
        public void ReplaceElevatorFloors(IReadOnlyList<ElevatorFloor> floors)
        {
            // The list's own heights and names are taken as given. Only the two-stop minimum is
            // checked here, and the start floor is clamped to the new count.
            if (floors.Count < 2) { Error = Loc.T("An elevator needs at least two floors."); return; }
            if (EditElevator(e => e.WithFloors(floors, Math.Min(e.StartFloor, floors.Count - 1)), Loc.T("Set floors")))
                SelectedElevatorFloor = -1;
        }

        /// <summary>The kind of elevator: a working lift, a platform, or a service lift.</summary>
        public void SetElevatorType(string key)
        {
            // An unknown key is ignored.
            if (ElevatorTypes.Find(key) is not { } type) return;
            // Choosing the current type returns the elevator unchanged. A new type resets
            // Appearance to empty, the default look, because an appearance belongs to one type.
            EditElevator(e => e.Type == key ? e : e with { Type = key, Appearance = "" }, Loc.T("Change elevator type"));
            Status = type.HasLandingDoor
                ? Loc.F("{0}: landing doors on every floor.", type.Name)
                : Loc.F("{0}: an open cabin, no landing doors.", type.Name);
        }

        /// <summary>A recolour of the same fittings; picking the kind's default clears it.</summary>
        public void SetElevatorAppearance(string appearance)
            => EditElevator(e => e with { Appearance = appearance == e.TypeInfo.DefaultAppearance ? "" : appearance },
                Loc.T("Change elevator look"));

        /// <summary>
        /// The speed is stored as given; no range is checked here.
        /// </summary>
        public void SetElevatorSpeed(float speed)
            => EditElevator(e => e with { Speed = speed }, Loc.T("Elevator speed"));

        /// <summary>
        /// The index is stored as given; no range is checked here.
        /// </summary>
        public void SetElevatorStartFloor(int floor)
            => EditElevator(e => e with { StartFloor = floor }, Loc.T("Elevator starting floor"));

        public void SetElevatorPanelSide(bool left)
            => EditElevator(e => e with { PanelOnLeft = left }, Loc.T("Call panel side"));

        public void SetElevatorShaft(bool shaft)
            => EditElevator(e => e with { Shaft = shaft }, shaft ? Loc.T("Shaft walls on") : Loc.T("Shaft walls off"));

        /// <summary>
        /// SetElevatorYaw sets an absolute heading, while RotateElevator below adds degrees to the
        /// current one. Both use the same undo label.
        /// </summary>
        public void SetElevatorYaw(float yaw)
            => EditElevator(e => e with { Yaw = yaw }, Loc.T("Turn elevator"));

        public void RotateElevator(float degrees)
            => EditElevator(e => e with { Yaw = e.Yaw + degrees }, Loc.T("Turn elevator"));

        public void SetElevatorPosition(Vector3 position)
            => EditElevator(e => e with { Position = position }, Loc.T("Move elevator"));

        /// <summary>
        /// Whitespace-only names are ignored, and the stored name is trimmed.
        /// </summary>
        public void RenameElevator(string name)
        {
            if (name.Trim().Length > 0)
                EditElevator(e => e with { Name = name.Trim() }, Loc.T("Rename elevator"));
        }

        public void DeleteSelectedElevator()
        {
            if (SelectedElevatorId is not { } id) return;
            // Selection is cleared only when the delete went through, so a failed delete leaves
            // the elevator selected.
            if (Apply(() => Document.DeleteElevator(id)))
            {
                SelectElevator(null);
                Status = Loc.T("Elevator deleted (Ctrl+Z brings it back).");
            }
        }

        /// <summary>Copy the selected elevator beside it (its width plus a metre
        /// along its side) and select the copy.</summary>
        public string? DuplicateSelectedElevator()
        {
            // Returns null when nothing is selected or when the add fails.
            if (SelectedElevator is not { } e) return null;
            var type = e.TypeInfo;
            var copy = e with
            {
                Id = EditorDocument.NewElevatorId(),
                Name = UniqueElevatorName(e.Name),
                Position = ElevatorLayout.World(e, new(type.Max.X - type.Min.X + 1f, 0f, 0f)),
            };
            // id is only assigned inside the lambda, so it is set only if Apply ran the add.
            string? id = null;
            if (!Apply(() => id = Document.AddElevator(copy))) return null;
            SelectElevator(id);
            return id;
        }

        /// <summary>Drop the selected elevator onto the ground below it.</summary>
        public void SnapElevatorToGround()
        {
            if (SelectedElevator is not { } e) return;
            // The query is made in view space, and the height it returns becomes the elevator's
            // game Z. X and Y are kept.
            if (Grid.Ground(Coordinates.GameToView(e.Position), 2f, 600f, ElevatorPrefix) is { } ground)
                EditElevator(en => en with { Position = en.Position with { Z = ground } }, Loc.T("Elevator to ground"));
            else Status = Loc.T("No surface found below the elevator.");
        }

        /// <summary>The elevator's own position as a turnable arrow, or (with a floor
        /// selected) the landing plate's height.</summary>
        public Matrix4x4? ElevatorGizmo(bool floor)
        {
            // There is no gizmo when nothing is selected or the selected elevator is locked.
            if (SelectedElevator is not { } e || IsLocked(e.Id)) return null;
            // In floor mode the gizmo sits at the selected stop's height in the elevator's own
            // frame. An out-of-range selection falls back to the elevator's origin.
            var at = floor && SelectedElevatorFloor >= 0 && SelectedElevatorFloor < e.Floors.Length
                ? ElevatorLayout.World(e, new(0f, 0f, e.Floors[SelectedElevatorFloor].Height))
                : e.Position;
            return new PlacementTransform(at, ElevatorLayout.Rotation(e, 0f), Vector3.One).ViewMatrix;
        }

        /// <summary>Drag the gizmo: the whole elevator, or just the selected floor up
        /// or down between its neighbours (order and cab stops are unchanged).</summary>
        public void PreviewElevatorGizmo(Matrix4x4 view, bool floor)
        {
            // Changes only _elevatorPreview. The document is untouched until
            // CommitElevatorPreview.
            if (SelectedElevatorId is not { } id || !Elevators.TryGetValue(id, out var e)) return;
            PlacementTransform t;
            // A view matrix that does not break down into a placement is ignored, leaving the last
            // preview in place.
            try { t = PlacementTransform.FromViewMatrix(view); }
            catch (InvalidDataException) { return; }
            // A floor drag moves one stop's height relative to the elevator origin.
            if (floor && SelectedElevatorFloor is >= 0 and var i && i < e.Floors.Length)
            {
                // The stop is kept at least MinFloorGap above the stop below and below the stop
                // above, so a drag cannot reorder stops. The lowest and highest stops are limited
                // to -300 and 300 m instead.
                var floorZ = i <= 0 ? -300f : e.Floors[i - 1].Height + ElevatorDefinition.MinFloorGap;
                var ceiling = i >= e.Floors.Length - 1 ? 300f : e.Floors[i + 1].Height - ElevatorDefinition.MinFloorGap;
                var height = Math.Clamp(t.Position.Z - e.Position.Z, floorZ, ceiling);
                _elevatorPreview = e with { Floors = e.Floors.SetItem(i, e.Floors[i] with { Height = height }) };
            }
            else
            {
                // Only the heading; the elevator stays upright
                var aim = Vector3.Transform(Vector3.UnitY, t.Rotation);
                // Heading in degrees from where local +Y points. The identity rotation gives aim
                // (0,1,0) and yaw 0; a 90° turn about Z gives aim (-1,0,0) and yaw 90.
                var yaw = MathF.Atan2(-aim.X, aim.Y) * 180f / MathF.PI;
                _elevatorPreview = e with { Position = t.Position, Yaw = yaw };
            }
            // Asks for a redraw so the preview shows.
            _sceneDirty = true;
        }

        public void CommitElevatorPreview()
        {
            // Nothing to do if no drag preview exists.
            if (_elevatorPreview is not { } e) return;
            var floor = SelectedElevatorFloor;
            // The preview's floors go through WithFloors, which returns them in order together
            // with an index map. The map is read at the old selected index so the selection
            // follows the dragged stop to its new place.
            var ordered = e.WithFloors(e.Floors, e.StartFloor, out var indices);
            if (CommitElevator(ordered, floor >= 0 ? Loc.T("Move floor") : Loc.T("Move elevator"))
                && floor >= 0 && floor < indices.Length)
                SelectedElevatorFloor = indices[floor];
        }

        public void CancelElevatorPreview()
        {
            // Drops the drag result without touching the document and redraws so the stored
            // elevator shows again.
            _elevatorPreview = null;
            _sceneDirty = true;
        }

        /// <summary>Look at the whole shaft from a distance that fits its height.</summary>
        public void FrameElevator(ElevatorDefinition e)
        {
            var (floorZ, topZ) = ElevatorLayout.Extent(e);
            var shaft = topZ - floorZ;
            // A unit step toward the elevator's front (local -Y) in world space, with the elevator
            // position removed.
            var ground = ElevatorLayout.World(e, new(0f, -1f, 0f)) - e.Position;
            var center = e.Position + new Vector3(0f, 0f, (floorZ + topZ) / 2f);
            // The camera stands back 1.1 times the shaft height plus 6 m, clamped to 12–500 m. A
            // 20 m shaft gives 28 m; a 2 m shaft gives 8.2 m, raised to 12.
            var distance = Math.Clamp(shaft * 1.1f + 6f, 12f, 500f);
            // The eye is raised by 15% of the shaft height so the view looks slightly down at the
            // middle.
            LookFrom(center + ground * distance + new Vector3(0f, 0f, shaft * 0.15f), center, e.Name);
        }

        public void GoToElevatorFloor(int floor)
        {
            // An out-of-range floor index is ignored.
            if (SelectedElevator is not { } e || floor < 0 || floor >= e.Floors.Length) return;
            SelectElevatorFloor(floor);
            var height = e.Floors[floor].Height;
            var front = e.TypeInfo.FrontY;
            // The eye stands 6 m in front of the cab's front face at the stop's height plus 1.7 m.
            // It looks at that face 1.3 m above the landing.
            LookFrom(ElevatorLayout.World(e, new(0f, front - 6f, height + 1.7f)),
                ElevatorLayout.World(e, new(0f, front, height + 1.3f)), e.Floors[floor].Name);
        }

        private void LookFrom(Vector3 eye, Vector3 target, string name)
        {
            // The direction is worked out in view space, the space the camera uses.
            var direction = Coordinates.GameToView(target) - Coordinates.GameToView(eye);
            // Returns without moving when eye and target almost coincide, because normalizing a
            // zero vector would give NaN.
            if (direction.LengthSquared() < 1e-6f) return;
            direction = Vector3.Normalize(direction);
            // Pitch comes from the vertical part of the direction and is clamped just short of
            // straight up or down. Yaw comes from the horizontal parts, so a view direction of
            // (0,0,-1) gives yaw 0 and pitch 0.
            var pitch = Math.Clamp(MathF.Asin(Math.Clamp(-direction.Y, -1f, 1f)), -1.5f, 1.5f);
            var yaw = MathF.Atan2(-direction.X, -direction.Z);
            GoTo(new(name, eye.X, eye.Y, eye.Z, yaw, pitch));
        }

        private void BuildElevatorOverlay()
        {
            if (_elevatorGhost is (var ghostAt, var ghostYaw) && ArmedElevator is { } stamp)
            {
                var shape = new ElevatorDefinition("l:ghost", "ghost", stamp.Type.Key, ghostAt, ghostYaw,
                    System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                        new[] { new ElevatorFloor(0f, "0"), new ElevatorFloor(4f, "1") }));
                DrawElevatorFrame(shape, ElevatorSelectedFloor, 1f, -1, true);
            }
            foreach (var shown in Elevators.Values)
            {
                if (!IsShown(shown.Id)) continue;
                // Uses what ElevatorById returns when it has a definition, falling back to the
                // stored one.
                var e = ElevatorById(shown.Id) ?? shown;
                var selected = e.Id == SelectedElevatorId;
                // Unselected elevators are only drawn in elevator mode, and fainter.
                if (!selected && !ElevatorMode) continue;
                DrawElevatorFrame(e, selected ? ElevatorFloorColor : ElevatorShaftColor, selected ? 1f : 0.45f,
                    selected ? SelectedElevatorFloor : -2, selected);
                if (selected && e.Shaft)
                {
                    // What the shaft solidifies to, so a walk rides the cabin
                    AddCollisionActor(_renderer.OverlayLines, null, new(e.Position, ElevatorLayout.Rotation(e, 0f), Vector3.One),
                        ElevatorLayout.ShaftShapes(e), 0, ElevatorShaftColor with { W = 0.5f }, default, 0f, 0.45f, Camera.Eye);
                }
            }
        }

        /// <summary>The shaft outline, the cables and each stop, hatched; `arrows`
        /// adds the door and an arrow out of it at each stop.</summary>
        private void DrawElevatorFrame(ElevatorDefinition e, Vector4 color, float alpha, int selectedFloor, bool arrows)
        {
            var type = e.TypeInfo;
            var (floorZ, topZ) = ElevatorLayout.Extent(e);
            // Outlines are drawn 6 cm outside the cab's bounds so they do not coincide with the
            // cab's own edges.
            var pad = 0.06f;                            // just outside the cab's bounds
            var x0 = type.Min.X - pad; var x1 = type.Max.X + pad;
            var y0 = type.Min.Y - pad; var y1 = type.Max.Y + pad;
            // Maps a point in the elevator's local frame, with a height offset, to view space for
            // the overlay.
            Vector3 P(float x, float y, float dz) => Coordinates.GameToView(ElevatorLayout.World(e, new(x, y, dz)));
            void Line(Vector3 a, Vector3 b, Vector4 c) => _renderer.OverlayLines.Add(new(a, b, c));
            void Rectangle(float dz, Vector4 c) { Line(P(x0, y0, dz), P(x1, y0, dz), c); Line(P(x1, y0, dz), P(x1, y1, dz), c); Line(P(x1, y1, dz), P(x0, y1, dz), c); Line(P(x0, y1, dz), P(x0, y0, dz), c); }

            var shaft = color with { W = 0.55f * alpha };
            // The four vertical edges of the shaft box, from the lowest to the highest extent.
            foreach (var (cx, cy) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                Line(P(cx, cy, floorZ), P(cx, cy, topZ), shaft);
            Rectangle(floorZ, shaft);
            Rectangle(topZ, shaft);

            // Two cables from the lowest stop up to the top
            var cable = ElevatorCable with { W = Math.Min(1f, alpha + 0.2f) };
            foreach (var offset in new[] { -0.035f, 0.035f })
            {
                // Starts at Floors[0], so at least one stop must exist; every setter in this file
                // keeps at least two.
                Line(P(offset, 0f, e.Floors[0].Height), P(offset, 0f, topZ), cable);
            }
            Line(P(-0.25f, 0f, topZ), P(0.25f, 0f, topZ), cable);          // the sheave they round
            Line(P(0f, -0.25f, topZ), P(0f, 0.25f, topZ), cable);

            // A mark on the cables at each stop
            foreach (var floor in e.Floors)
                Line(P(-0.3f, 0f, floor.Height + 1.2f), P(0.3f, 0f, floor.Height + 1.2f), cable);

            // Each stop is drawn as an outline lifted 3 cm above its height, hatched with
            // diagonals.
            for (var i = 0; i < e.Floors.Length; i++)
            {
                var dz = e.Floors[i].Height + 0.03f;
                var selectedHere = i == selectedFloor;
                var c = selectedHere ? ElevatorSelectedFloor : color with { W = alpha };
                Rectangle(dz, c);
                var hatch = c with { W = c.W * (selectedHere ? 0.9f : 0.55f) };
                // The hatch lines are x - y = d, spaced 0.4 apart, clipped to the box. For a box
                // from -1 to 1 on both axes, d runs -1.6, -1.2 … 1.6. The first line goes from
                // (-1, 0.6) to (-0.6, 1).
                var span = x1 - y0;
                for (float d = x0 - y1 + 0.4f; d < span; d += 0.4f)
                {
                    var from = Math.Max(x0, y0 + d);
                    var to = Math.Min(x1, y1 + d);
                    if (to > from) Line(P(from, from - d, dz), P(to, to - d, dz), hatch);
                }
                // The selected stop gets a second outline 4 cm higher and a faint fill made of two
                // triangles.
                if (selectedHere)
                {
                    Rectangle(dz + 0.04f, c);
                    var floor = c with { W = 0.2f };
                    _renderer.OverlayFills.Add(new(P(x0, y0, dz), P(x1, y0, dz), P(x1, y1, dz), floor));
                    _renderer.OverlayFills.Add(new(P(x0, y0, dz), P(x1, y1, dz), P(x0, y1, dz), floor));
                }
                if (arrows)
                {
                    // The door's width and an arrow pointing out of it
                    var outX = Math.Min(type.DoorWidth / 2f, (x1 - x0) / 2f);
                    var cx = type.DoorCenter;
                    Line(P(cx - outX, y0, dz), P(cx + outX, y0, dz), c);
                    // The arrow leaves the front (min Y) face by 1.2 m. Its two head strokes go
                    // back 0.3 m and sideways 0.25 m.
                    Line(P(cx, y0, dz), P(cx, y0 - 1.2f, dz), c);
                    Line(P(cx, y0 - 1.2f, dz), P(cx - 0.25f, y0 - 0.9f, dz), c);
                    Line(P(cx, y0 - 1.2f, dz), P(cx + 0.25f, y0 - 0.9f, dz), c);
                }
            }
        }

        /// <summary>Whether effects play; kept in the settings.</summary>
        public bool PlayEffects
        {
            get => Settings.PlayEffects;
            set => Settings.PlayEffects = value;
        }

        public Action<string, System.Numerics.Vector3>? EffectSound { get; set; }
        /// <summary>
        /// Counts only effects that have a playback, plus the preview when it has one.
        /// </summary>
        public int EffectsPlaying => _effects.Values.Count(e => e.Playback is not null) + (_effectPreview?.Playback is not null ? 1 : 0);
        public int EffectParticles { get; private set; }

        public string? EffectPreviewPath => _effectPreview?.Resource;

        /// <summary>
        /// A 32-bit FNV-1a hash of the id. The final OR makes the result odd, so the seed is never
        /// zero and the same id always gives the same seed.
        /// </summary>
        private static uint SeedOf(string id)
        {
            uint h = 2166136261;
            foreach (var c in id) { h ^= c; h *= 16777619; }
            return h | 1;
        }

        private Task<object?> LoadEffect(string resource)
        {
            // Index is read on the calling thread before the background task starts. If Index is
            // null, the task yields null.
            var index = Index;
            return Task.Run<object?>(() =>
            {
                if (index is null) return null;
                // A .effect file is read together with each particle system its emitters name. A
                // file with any other extension is read as a single particle system.
                if (resource.EndsWith(".effect", StringComparison.OrdinalIgnoreCase))
                {
                    var effect = index.ReadEffect(resource);
                    // What the effect emits, so no batch waits on the disk
                    if (effect is not null)
                        foreach (var emitter in effect.Particles)
                            index.ReadParticleSystem(emitter.System);
                    return effect;
                }
                return index.ReadParticleSystem(resource);
            });
        }

        public void PreviewEffect(string resource, Vector3? gamePosition = null)
        {
            // An empty resource, or no index, clears the preview.
            if (string.IsNullOrEmpty(resource) || Index is null) { _effectPreview = null; return; }
            var forward = Coordinates.ViewToGame(Camera.Forward);
            // By default the preview is placed 6 m ahead of the camera and 0.8 m below eye level,
            // in game space.
            var position = gamePosition ?? Coordinates.ViewToGame(Camera.Eye) + forward * 6f - new Vector3(0f, 0f, 0.8f);
            // A huge HideDistance and Wanted set to true keep the preview playing wherever the
            // camera goes.
            _effectPreview = new() { Id = "preview", Resource = resource, Load = LoadEffect(resource), Position = position, Wanted = true, HideDistance = 1e6f };
        }

        /// <summary>Start an element's effect again from the top.</summary>
        public void RestartEffect(string id)
        {
            if (_effects.TryGetValue(id, out var effect))
            {
                // Clearing the batches stops the old particles from showing before the restarted
                // playback produces new ones.
                effect.Playback?.Restart();
                effect.Batches.Clear();
            }
        }

        public void UpdateEffects(float dt, double now)
        {
            // With effects off or no index, all placed effects are dropped. If there is no
            // preview, the renderer gets no particles and the method stops; otherwise it goes on
            // so the preview still plays.
            if (!PlayEffects || Index is null)
            {
                if (_effects.Count > 0 || _effectBatches.Count > 0) { _effects.Clear(); _effectBatches.Clear(); }
                if (_effectPreview is null)
                {
                    _renderer.Particles = Array.Empty<ParticleBatch>();
                    EffectParticles = 0;
                    return;
                }
            }

            var eyeView = Camera.Eye;
            var eyeGame = Coordinates.ViewToGame(eyeView);

            // Every quarter second, pick again which effects near the camera play
            if (PlayEffects && now - _effectsScanned > 0.25)
            {
                _effectsScanned = now;
                ScanEffects(eyeView);
            }

            // Batches are rebuilt from scratch each frame. The renderer is handed this same list,
            // so it sees the next frame's contents after the next clear and refill.
            _effectBatches.Clear();
            var alive = 0;
            foreach (var effect in _effects.Values)
                StepEffect(effect, dt, eyeGame, ref alive);
            if (_effectPreview is { } preview)
                StepEffect(preview, dt, eyeGame, ref alive);
            EffectParticles = alive;
            _renderer.Particles = _effectBatches;
        }

        private void ScanEffects(Vector3 eyeView)
        {
            _effectCandidates.Clear();
            // Never further than the renderer draws
            var range = _renderer.DrawDistance > 0 ? MathF.Min(EffectRange, _renderer.DrawDistance) : EffectRange;
            var modified = Document.Project.Changes.Modified;
            // Markers in the loaded sectors
            foreach (var sector in _sectorRender.Values)
                foreach (var marker in sector.Markers)
                {
                    // Only effect and particle-system markers that name a resource are kept.
                    if (marker.Properties is not { Kind: ElementKind.Effect or ElementKind.ParticleSystem, Resource: { Length: > 0 } resource }) continue;
                    var position = marker.Position;
                    var rotation = marker.Rotation;
                    if (_previews is not null && _previews.TryGetValue(marker.Id, out var preview))
                    {
                        // Marker positions are in view space, so a live preview's game position is
                        // converted before the distance check.
                        position = Coordinates.GameToView(preview.Position);
                        rotation = preview.Rotation;
                    }
                    var distance = Vector3.Distance(position, eyeView);
                    if (distance > range || !IsShown(marker.Id)) continue;
                    if (modified.TryGetValue(marker.Id, out var edit) && edit.Deleted) continue;   // deleted this session
                    // Candidates store game-space positions, which StepEffect uses.
                    _effectCandidates.Add((distance, marker.Id, resource, Coordinates.ViewToGame(position), rotation));
                }
            // And the authored elements
            foreach (var element in Elements.Values)
            {
                if (element.Properties is not { Kind: ElementKind.Effect or ElementKind.ParticleSystem, Resource: { Length: > 0 } resource }) continue;
                if (!IsShown(element.Id)) continue;
                // A live gizmo preview, if any, takes the place of the element's stored transform.
                var transform = _previews is not null && _previews.TryGetValue(element.Id, out var live) ? live : element.Transform;
                var distance = Vector3.Distance(Coordinates.GameToView(transform.Position), eyeView);
                if (distance > range) continue;
                _effectCandidates.Add((distance, element.Id, element.Properties.Resource!, transform.Position, transform.Rotation));
            }
            // Nearest first, so the cap below keeps the closest effects.
            _effectCandidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // Every effect is marked unwanted first; the ones still in range are marked wanted
            // again below.
            foreach (var effect in _effects.Values) effect.Wanted = false;
            var alive = 0;
            foreach (var candidate in _effectCandidates)
            {
                // At most MaximumEffects effects play at once. Failed or hidden effects do not
                // count toward the limit.
                if (alive >= MaximumEffects) break;
                // A changed resource on the same id drops the old entry so the new resource is
                // loaded.
                if (_effects.TryGetValue(candidate.Id, out var effect) && effect.Resource != candidate.Resource)
                { _effects.Remove(candidate.Id); effect = null; }
                // A new entry starts its load in the background right away.
                effect ??= _effects[candidate.Id] = new PlayingEffect { Id = candidate.Id, Resource = candidate.Resource, Load = LoadEffect(candidate.Resource) };
                if (effect.Failed || candidate.Distance > effect.HideDistance) continue;
                effect.Wanted = true;
                effect.Position = candidate.Position;
                // A zero quaternion, the default for an unset rotation, is replaced by the
                // identity.
                effect.Rotation = candidate.Rotation == default ? System.Numerics.Quaternion.Identity : candidate.Rotation;
                alive++;
            }
            // Drop the ones no longer wanted
            foreach (var id in _effects.Where(e => !e.Value.Wanted).Select(e => e.Key).ToList()) _effects.Remove(id);
        }
    }
}
