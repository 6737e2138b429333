using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core;

public sealed record JunctionRoad(
 string Id,
 ImmutableArray<Vector3> Points,
 RoadProfile Profile,
 bool Trimmed = true) {
 public ImmutableArray<Vector3> Ups { get; init; } = ImmutableArray<Vector3>.Empty;
 public JunctionStyle Style { get; init; } }

/// <summary>
/// The paint a street is made of: a street layer's setup and its mask.
/// </summary>
public readonly record struct StreetLayer(string Setup, string Mask);

/// <summary>
/// The street layers (asphalt, sidewalk, curb) a junction's surface is paved with, copied
/// off the road itself so the junction reads as the road it crosses. Where a road reports
/// none of them the build falls to the built-in defaults.
/// </summary>
public sealed record JunctionStyle(StreetLayer Asphalt, StreetLayer Sidewalk, StreetLayer Curb) {
 public static readonly JunctionStyle Default = new(
  Layer(0), Layer(1), Layer(2));

 static StreetLayer Layer(int part) => new(
  RoadJunctions.Materials[part].setup, RoadJunctions.Materials[part].mask);

 public StreetLayer this[int part] => part switch {
  0 => Asphalt, 1 => Sidewalk, _ => Curb };

 /// <summary>
 /// Classifies the layer paints a map's junctions borrow their surface from: among masked
 /// setups under <c>\street\</c>, one under <c>\sidewalk\</c> for the sidewalk, one under
 /// <c>\misc\</c> for the curb, one naming asphalt for the asphalt; a layer taking none is
 /// left out. Null where the map carries no such street paint at all, which keeps the build
 /// on the defaults.
 /// </summary>
 public static JunctionStyle Of(IEnumerable<StreetLayer> layers) {
  StreetLayer? asphalt = null, sidewalk = null, curb = null;
  foreach (var layer in layers) {
   // Slashes are folded so both path styles match the backslash patterns.
   string setup = layer.Setup.Replace('/', '\\');
   if (string.IsNullOrEmpty(layer.Mask)
    || !setup.Contains("\\street\\", System.StringComparison.OrdinalIgnoreCase)) continue;
   // Sidewalk is tested before misc and asphalt, and the first match of each kind wins.
   if (setup.Contains("\\sidewalk\\", System.StringComparison.OrdinalIgnoreCase))
    sidewalk ??= layer;
   else if (setup.Contains("\\misc\\", System.StringComparison.OrdinalIgnoreCase)) curb ??= layer;
   else if (setup.Contains("asphalt", System.StringComparison.OrdinalIgnoreCase)) asphalt ??= layer;
  }
  // Null only when nothing matched; missing parts take the defaults.
  return asphalt is null && sidewalk is null && curb is null
   ? null
   : new JunctionStyle(asphalt ?? Default.Asphalt, sidewalk ?? Default.Sidewalk, curb ?? Default.Curb);
 }
}

/// <summary>
/// The road deck where it lies along a junction footprint, as point-and-normal samples a
/// queried position is interpolated from.
/// </summary>
public sealed record JunctionBed(
 ImmutableArray<Vector3> Points,
 ImmutableArray<Vector3> Ups,
 float Half) {
 /// <summary>
 /// The deck height and surface over a 2D position, or null when it lies off the bed's
 /// polyline or the deck there is too steep.
 /// </summary>
 public float? HeightAt(Vector2 p) {
  float best = float.MaxValue;
  var node = Vector3.Zero;
  var ups = Vector3.UnitZ;
  for (int i = 0; i + 1 < Points.Length; i++) {
   var a = new Vector2(Points[i].X, Points[i].Y);
   var ab = new Vector2(Points[i + 1].X, Points[i + 1].Y) - a;
   // A zero-length segment projects onto its start so the divide never sees zero.
   float t = ab.LengthSquared() < 1e-10f ? 0f
    : System.Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f);
   float d = Vector2.DistanceSquared(p, a + ab * t);
   if (d >= best) continue;
   best = d;
   node = Vector3.Lerp(Points[i], Points[i + 1], t);
   // Normals are used only when there is one per point; otherwise the deck is taken as flat.
   ups = Ups.Length == Points.Length ? Vector3.Lerp(Ups[i], Ups[i + 1], t) : Vector3.UnitZ;
  }
  // The height solves the plane through node with normal ups for z at p; ups.Z under 0.2 is too
  // steep and would blow up the divide. Beyond Half plus a 0.3 margin the point is off the deck.
  return best == float.MaxValue || System.MathF.Sqrt(best) > Half + 0.3f || ups.Z < 0.2f
   ? null
   : node.Z - (ups.X * (p.X - node.X) + ups.Y * (p.Y - node.Y)) / ups.Z;
 }
}

/// <summary>
/// A connector's end exactly as the road leaves its junction. The connector itself is
/// built from Line - the road's polyline between the junction node and the bridge stop.
/// </summary>
public sealed record JunctionArm(
 string RoadId,
 bool Forward,
 float Station,
 Vector2 Direction,
 RoadProfile Profile,
 bool Trimmed,
 float Cut,
 ImmutableArray<Vector3> Line) {
 /// <summary>The arm's point at position <paramref name="t" />, read off that polyline.</summary>
 public Vector3 PointAt(float t) {
  if (Line.IsDefaultOrEmpty) return default;
  // Position t counts polyline points, so 1.5 is halfway from the second point to the third; it is
  // clamped to the line's ends.
  float c = System.Math.Clamp(t, 0f, Line.Length - 1);
  // Capping i at Length - 2 keeps i + 1 in range at the last point; a one-point line gives -2 and
  // falls back to Line[0].
  int i = System.Math.Min((int)c, Line.Length - 2);
  return i >= 0 ? Vector3.Lerp(Line[i], Line[i + 1], c - i) : Line[0];
 }

 public float HeightAt(float t) => PointAt(t).Z;

 /// <summary>The arm's direction at position <paramref name="t" />, off that polyline.</summary>
 public Vector2 TangentAt(float t) {
  const float radius = 0.75f;
  // Sampling 0.75 either side smooths the direction over a corner; at the start the window is
  // one-sided.
  var a = PointAt(System.MathF.Max(0f, t - radius));
  var b = PointAt(t + radius);
  var flat = new Vector2(b.X - a.X, b.Y - a.Y);
  // A degenerate window falls back to the arm's stored direction rather than normalizing zero.
  return flat.LengthSquared() < 1e-8f ? Direction : Vector2.Normalize(flat);
 }

 /// <summary>The arm edge at position <paramref name="t" />, offset along its normal.</summary>
 public Vector2 Edge(float t, float offset) {
  var point = PointAt(t);
  var tangent = TangentAt(t);
  // The left normal of the tangent, so a positive offset lies to the left of travel.
  return new Vector2(point.X, point.Y) + new Vector2(-tangent.Y, tangent.X) * offset;
 }
}
