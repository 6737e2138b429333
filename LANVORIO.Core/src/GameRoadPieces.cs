/*
 * Turns built road pieces from game placements into JunctionRoad polylines. Line and Ups map each
 * deformation frame into world space through the placement's GameMatrix. Near keeps only
 * road-piece placements close to the given roads. Chain then joins pieces whose ends meet into
 * longer roads. Inside Chain, the seed loop and Extend share the used flags, so each piece ends up
 * in exactly one road.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

public static class GameRoadPieces {
  // Where a built piece runs: its deformation points in world space.
  public static ImmutableArray<Vector3> Line(SourcePlacement piece) {
    Matrix4x4 world = piece.Transform.GameMatrix;
    return [.. piece.Deformation.Select(f => Vector3.Transform(f.Translation, world))];
  }

  public static ImmutableArray<Vector3> Ups(SourcePlacement piece) {
    Matrix4x4 world = piece.Transform.GameMatrix;
    return [.. piece.Deformation.Select(f => {
      // The frame's third row is read as its up direction, and TransformNormal leaves out the
      // translation.
      Vector3 up = Vector3.TransformNormal(new(f.M31, f.M32, f.M33), world);
      // A vector that is near zero or points level or down is replaced by straight up.
      return up.LengthSquared() >= 1e-8f && up.Z > 0 ? Vector3.Normalize(up) : Vector3.UnitZ;
    })];
  }

  // Game road pieces near the roads, as roads the junction pass reads, chained at their ends.
  public static List<JunctionRoad> Near(IEnumerable<SourcePlacement> placements, IReadOnlyCollection<RoadDefinition> roads, IReadOnlySet<string> excluded, Func<MeshReference, RoadProfile?> profileOf, float reach = 40) {
    // No roads gives an empty list, which also skips building bounds from no points.
    if (roads.Count == 0) return [];
    var near = roads.SelectMany(r => RoadSpline.Sample(r.Points, 4)).Select(p => new Vector2(p.X, p.Y)).ToArray();
    var min = new Vector2(float.MaxValue); var max = new Vector2(float.MinValue);
    foreach (var q in near) { min = Vector2.Min(min, q); max = Vector2.Max(max, q); }
    // Example: sampled points spanning X 0..100 with reach 40 give a box spanning X -40..140.
    min -= new Vector2(reach); max += new Vector2(reach);
    var all = new List<(string Id, Vector3[] Line, Vector3[] Ups, RoadProfile Profile)>();
    foreach (var placement in placements) {
      // At least two deformation points are required, because Chain reads line[^2] and line[1].
      if (placement.Deformation.IsDefaultOrEmpty || placement.Deformation.Length < 2 || placement.Mesh is not { } mesh || !RoadBending.IsRoadPiece(mesh.Path) || excluded.Contains(placement.Id)) continue;
      var line = Line(placement);
      // The box test is a cheap first filter. A piece is kept only if one of its points lies
      // within reach in plan of a road sample; with reach 40 that means a squared distance under
      // 1600.
      if (!line.Any(p => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y) || !line.Any(p => near.Any(q => Vector2.DistanceSquared(q, new Vector2(p.X, p.Y)) < reach * reach))) continue;
      // Pieces whose mesh yields no profile are dropped.
      if (profileOf(mesh) is { } profile) all.Add((placement.Id, line.AsSpan().ToArray(), Ups(placement).AsSpan().ToArray(), profile));
    }
    return Chain(all);
  }

  public static List<JunctionRoad> Chain(IReadOnlyList<(string Id, Vector3[] Line, Vector3[] Ups, RoadProfile Profile)> pieces) {
    int n = pieces.Count; var used = new bool[n]; var roads = new List<JunctionRoad>();
    Vector2 P(Vector3 v) => new(v.X, v.Y);
    // Coincident points give Zero rather than dividing by zero in Normalize.
    Vector2 Toward(Vector3 from, Vector3 to) => P(to) - P(from) is var d && d.LengthSquared() < 1e-8f ? Vector2.Zero : Vector2.Normalize(d);
    // The piece met at this end, runs off the way it did there, or none.
    (Vector3[] Line, Vector3[] Ups)? Extend(Vector3 tip, Vector2 outward) {
      for (int i = 0; i < n; i++) {
        if (used[i]) continue;
        var (_, line, ups, _) = pieces[i];
        // A tip within 0.6 of a piece's first point wins over a match at its last point.
        bool from = Vector3.Distance(tip, line[0]) <= 0.6f; bool to = !from && Vector3.Distance(tip, line[^1]) <= 0.6f;
        if (!from && !to) continue;
        var l = from ? line : [.. Enumerable.Reverse(line)]; var u = from ? ups : [.. Enumerable.Reverse(ups)];
        // For unit vectors, a dot product of 0.7 allows a turn of about 45.6 degrees. A Zero
        // outward vector gives a dot product of 0, so nothing joins.
        if (Vector2.Dot(outward, Toward(l[0], l[1])) < 0.7f) continue;
        used[i] = true; return (l, u);
      }
      return null;
    }
    for (int i = 0; i < n; i++) {
      if (used[i]) continue;
      // The seed is marked before extending, so Extend cannot return it again.
      used[i] = true;
      var line = new List<Vector3>(pieces[i].Line); var ups = new List<Vector3>(pieces[i].Ups);
      while (Extend(line[^1], Toward(line[^2], line[^1])) is var e && e.HasValue) { line.AddRange(e.Value.Line.Skip(1)); ups.AddRange(e.Value.Ups.Skip(1)); }
      // The found piece runs away from line[0], so it is reversed and its shared first point is
      // dropped before insertion. Example: for A–B, a piece running A→Z becomes Z prepended,
      // giving Z–A–B.
      while (Extend(line[0], Toward(line[1], line[0])) is var e && e.HasValue) { line.InsertRange(0, e.Value.Line.Skip(1).Reverse()); ups.InsertRange(0, e.Value.Ups.Skip(1).Reverse()); }
      // Ups line up with the line only when every piece had one per point.
      roads.Add(new JunctionRoad("game:" + pieces[i].Id, [.. line], pieces[i].Profile, false) { Ups = ups.Count == line.Count ? [.. ups] : ImmutableArray<Vector3>.Empty });
    }
    return roads;
  }
}
