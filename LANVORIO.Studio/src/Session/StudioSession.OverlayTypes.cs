/*
 * Holds small records for elevators, element stamps, labels and marker icons, the running state of
 * one playing effect, and a screen-space index for marquee picking. MarqueeOccluders keeps each
 * drawn placement whose mesh is loaded and matches the placement's fingerprint, stores its screen
 * rectangle, and bins every one that meets the marquee into 32-unit tiles, so later tests need
 * only read the tiles they touch.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    public sealed partial record ElementStamp
    {
        public Vector3? Scale { get; init; }
    }
    public sealed record ElevatorStamp(
        ElevatorType Type,
        string Appearance);

    private readonly record struct ElevatorPiece(string Id, int Floor,
        ImmutableArray<EntityPart> Parts, PlacementTransform Transform);

    /// <summary>An elevator's on-screen caption, for the window to paint.</summary>
    public readonly record struct ElevatorLabel(
        Vector2 Screen, string Text, string Detail,
        string ElevatorId, int Floor, bool Selected, bool Title);

    public readonly record struct MarkerIcon(
        string Id, Vector2 Screen, float Radius, Vector4 Color, string Kind,
        bool Selected, bool Editable, float Alpha, float Depth)
    {
        public bool Authored { get; init; } = false;
    }

    // One playing effect.
    private sealed class PlayingEffect
    {
        public required string Id, Resource;
        public required Task<object> Load;
        public FxPlayback? Playback;
        public Vector3 Position;
        /// <summary>
        /// Set explicitly because a default Quaternion is all zeros, which is not a valid rotation.
        /// </summary>
        public Quaternion Rotation = Quaternion.Identity;
        public float HideDistance = 50f;
        public bool Wanted, Failed;

        // The particles that are alive, each keyed by its emitter and that
        // emitter's resource index.
        public readonly Dictionary<(FxEmitterInstance, int), ParticleBatch> Batches = [];
    }

    private sealed partial class MarqueeOccluders
    {
        // Screen space tile. A marquee only ever reaches the models its own
        // rectangle covers, so they are binned once by the tiles they touch.
        private const int Cell = 32;

        /// <summary>
        /// Parallel arrays: index i names the same placement, mesh and screen rectangle in each.
        /// </summary>
        private readonly DrawnPlacement[] _items;
        private readonly MeshAsset[] _meshes;
        private readonly Rect[] _rects;
        /// <summary>
        /// Maps a tile coordinate to indices into the parallel arrays, and holds only tiles inside
        /// the marquee.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> _bins = [];
        private readonly CameraFrame _frame;
        private readonly Vector2 _viewport;
        private readonly bool _fronts;

        /// <summary>
        /// Counts every kept placement, including ones that were never binned.
        /// </summary>
        public int Count => _items.Length;
        public DrawnPlacement Item(int i) => _items[i];
        public MeshAsset Mesh(int i) => _meshes[i];

        public MarqueeOccluders(IReadOnlyList<DrawnPlacement> drawn,
            IReadOnlyDictionary<ulong, MeshAsset> assets,
            CameraFrame frame, Vector2 viewport, Vector2 min, Vector2 max, bool fronts = false)
        {
            _frame = frame;
            _viewport = viewport;
            _fronts = fronts;
            (_min, _max) = (min, max);
            var kept = new List<DrawnPlacement>();
            var meshes = new List<MeshAsset>();
            var rects = new List<Rect>();

            foreach (var p in drawn)
            {
                // Placements whose mesh is missing or whose mesh source hash differs from the
                // placement's fingerprint are dropped entirely, so they get no index.
                if (!assets.TryGetValue(p.MeshHash, out var mesh)) continue;
                if (mesh.SourceHash != p.MeshFingerprint) continue;
                var rect = ScreenRect(mesh.Bounds, p.RelativeModel);
                // Read before Add, so i is the index this entry takes in all three lists.
                int i = kept.Count;
                kept.Add(p);
                meshes.Add(mesh);
                rects.Add(rect);
                // A model off the marquee is kept but not binned.
                if (rect.Max.X < min.X || rect.Max.Y < min.Y
                    || rect.Min.X > max.X || rect.Min.Y > max.Y) continue;
                // Clamping to the marquee first keeps tiles outside it from being made; rect X
                // 10..70 with marquee X 0..50 gives tiles 0..1. Floor, unlike a cast, sends -5 to
                // tile -1, not 0.
                int x0 = (int)MathF.Floor(MathF.Max(rect.Min.X, min.X) / Cell);
                int x1 = (int)MathF.Floor(MathF.Min(rect.Max.X, max.X) / Cell);
                int y0 = (int)MathF.Floor(MathF.Max(rect.Min.Y, min.Y) / Cell);
                int y1 = (int)MathF.Floor(MathF.Min(rect.Max.Y, max.Y) / Cell);
                for (int cy = y0; cy <= y1; cy++)
                    for (int cx = x0; cx <= x1; cx++)
                        (_bins.TryGetValue((cx, cy), out var list)
                            ? list : _bins[(cx, cy)] = [])
                        .Add(i);
            }
            _items = [.. kept];
            _meshes = [.. meshes];
            _rects = [.. rects];
        }
    }
}
