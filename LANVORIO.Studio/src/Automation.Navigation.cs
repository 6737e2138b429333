/*
 * Runs navigation automation commands against an open studio session and returns an anonymous
 * result object for each. Each command is named by an op string and takes its arguments from a
 * JSON element. Some commands report overlay state, zones, tile data, boundary edges or ground
 * hits. Others change view settings, or add, edit, select, delete and rebuild navigation zones
 * through the session. Bad input throws an argument error, and a change the session rejects throws
 * an invalid-operation error carrying the session's error text.
 */
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using LANVORIO.Core.Navigation;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

sealed partial class Automation : IDisposable
{
    /// <summary>
    /// The method is async only because tile lookups and the wait loop await; every other op
    /// returns without awaiting.
    /// </summary>
    async Task<object?> Nav(StudioSession s, string op, JsonElement c)
    {
        // The guard runs before the switch, so even the status query fails until the session index
        // is loaded.
        if (s.Index == null) throw new InvalidOperationException("Open the game first.");
        switch (op)
        {
            case "api.nav.status":
            {
                var (tiles, polygons, links) = s.NavigationStats;
                return new
                {
                    ok = true,
                    layer = s.Layer.ToString(),
                    visible = s.ShowNavigation || s.Layer == StudioSession.EditLayer.Navigation,
                    agent = s.NavigationAgent == NavAgent.Vehicle ? "vehicles" : "people",
                    range = R(s.NavigationRange),
                    triangles = s.ShowNavigationTriangles,
                    counts = new { tiles, polygons, links, lines = s.NavigationLinesDrawn },
                    loading = s.NavigationLoading,
                    busy = s.NavigationBusy,
                    waiting = s.NavigationWaiting,
                    settled = s.NavigationSettled,
                    error = s.NavigationError,
                    zones = s.Document.NavZones.Count,
                    tiles = s.Document.NavTiles.Keys.Order(StringComparer.Ordinal).ToArray(),
                    selected = s.SelectedNavZoneId
                };
            }
            case "api.nav.view":
            {
                // Every property is optional and only the ones present change anything; the
                // overlay toggle goes through the window, not the session.
                if (c.TryGetProperty("on", out var on)) _window.SetNavigationOverlay(on.GetBoolean());
                if (Str(c, "agent") != null) s.NavigationAgent = AgentOf(c, s.NavigationAgent);
                // The range is clamped, so 300 becomes 250 and 5 becomes 20.
                if (OptFloat(c, "range") is float range) s.NavigationRange = Math.Clamp(range, 20f, 250f);
                if (c.TryGetProperty("triangles", out var tri)) s.ShowNavigationTriangles = tri.GetBoolean();
                if (c.TryGetProperty("xray", out var xray)) s.NavigationXray = xray.GetBoolean();
                // The display version is bumped on every call, even one that carries no recognised
                // property.
                s.NavigationDisplayVersion++;
                return new
                {
                    ok = true,
                    visible = s.ShowNavigation || s.Layer == StudioSession.EditLayer.Navigation,
                    agent = s.NavigationAgent == NavAgent.Vehicle ? "vehicles" : "people",
                    range = R(s.NavigationRange)
                };
            }
            case "api.nav.zones":
                return new { ok = true, zones = s.Document.NavZones.Values.OrderBy(z => z.Name, StringComparer.Ordinal).Select<NavZone, object>(ZoneJson).ToArray() };
            case "api.nav.add":
            {
                // The kind is required; leaving it out throws before any zone is built.
                var kind = ZoneKindOf(Str(c, "kind") ?? throw new ArgumentException("kind: rebuild, block, walkable or area"));
                string? id;
                if (OptV3(c, "at") is Vector3 at)
                {
                    // With "at", the session builds the starting zone for that point. The caller's
                    // arguments are applied to it, but its position is then put back.
                    var fresh = s.NewNavZoneAt(kind, at);
                    float bottom = fresh.Bottom;
                    var zone = WithArguments(fresh, c) with { Position = fresh.Position };
                    // Z is reset so the zone's bottom stays where the fresh zone's bottom was. For
                    // example, bottom 10 and height 3 give a centre Z of 11.5. The absolute value
                    // stops a negative height from placing the centre below that bottom.
                    id = s.AddNavZone(zone with { Position = zone.Position with { Z = bottom + MathF.Abs(zone.Size.Z) / 2f } });
                }
                else
                {
                    // Without "at", a position is required and the size defaults to 4 by 4 by 3.
                    // The zone is named after its kind. The caller's arguments are applied
                    // afterwards, so they can override these values.
                    id = s.AddNavZone(WithArguments(new NavZone(
                        NavZone.NewId(),
                        kind.ToString(),
                        kind,
                        OptV3(c, "position") ?? throw new ArgumentException("position or at: [x, y, z]"),
                        OptV3(c, "size") ?? new Vector3(4f, 4f, 3f),
                        0f), c));
                }
                // A null id means the session refused the zone, and its error text becomes the
                // exception message.
                if (id == null) throw new InvalidOperationException(s.Error);
                return new { ok = true, zone = ZoneJson(s.Document.NavZones[id]) };
            }
            case "api.nav.edit":
            {
                string id = Str(c, "id") ?? throw new ArgumentException("id");
                if (!s.Document.NavZones.TryGetValue(id, out var zone)) throw new ArgumentException("Unknown navigation zone: " + id);
                // The result is read back from the document, so the returned JSON shows what the
                // session actually stored.
                if (!s.UpdateNavZone(WithArguments(zone, c), null)) throw new InvalidOperationException(s.Error);
                return new { ok = true, zone = ZoneJson(s.Document.NavZones[id]) };
            }
            case "api.nav.select":
                // An absent id is passed through as null.
                s.SelectNavZone(Str(c, "id"));
                return new { ok = true, selected = s.SelectedNavZoneId };
            case "api.nav.delete":
            {
                string[] ids = Ids(c, "ids").ToArray();
                // The count is either every requested id or zero; it never reports a partial
                // deletion.
                return new { ok = true, deleted = s.DeleteNavZones(ids) ? ids.Length : 0 };
            }
            case "api.nav.rebuild":
                return new { ok = true, rebuilt = s.RebuildNavigation(Str(c, "id")) };
            case "api.nav.auto":
                return new { ok = true, added = s.AddNavZonesForChanges(), zones = s.Document.NavZones.Count };
            case "api.nav.wait":
            {
                // The timeout defaults to 120 seconds and is clamped to between 1 and 900. The
                // loop stops early after three consecutive settled polls about 120 ms apart, and
                // any unsettled poll resets the count. A timeout does not throw; the final state
                // is simply reported.
                var until = DateTime.UtcNow.AddSeconds(Math.Clamp(Float(c, "seconds", 120f), 1f, 900f));
                int settled = 0;
                while (DateTime.UtcNow < until && settled < 3)
                {
                    settled = s.NavigationSettled ? settled + 1 : 0;
                    await Task.Delay(120);
                }
                return new { ok = true, settled = s.NavigationSettled, error = s.NavigationError, tiles = s.Document.NavTiles.Count };
            }
            case "api.nav.tiles":
            {
                var position = OptV3(c, "position") ?? throw new ArgumentException("position: [x, y, z]");
                var agent = AgentOf(c, s.NavigationAgent);
                // Only X and Y choose the tile; Z is ignored.
                var (tx, ty) = NavTile.At(position.X, position.Y);
                var tiles = await s.NavigationTilesAsync(agent, tx, ty);
                return new
                {
                    ok = true,
                    tile = new[] { tx, ty },
                    tiles = tiles.Select(t => new
                    {
                        current = TileJson(t.Key, t.Current, t.Project),
                        baseline = t.Vanilla == null ? null : TileJson(t.Key, t.Vanilla, false)
                    }).ToArray()
                };
            }
            case "api.nav.outline":
            {
                var center = OptV3(c, "position") ?? throw new ArgumentException("position: [x, y, z]");
                float radius = Float(c, "radius", 10f);
                var agent = AgentOf(c, s.NavigationAgent);
                // These bounds cover every tile overlapping the square of side 2 × radius around
                // the centre.
                var (minX, minY) = NavTile.At(center.X - radius, center.Y - radius);
                var (maxX, maxY) = NavTile.At(center.X + radius, center.Y + radius);
                var edges = new List<object>();
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Tiles are fetched one at a time, each fetch awaited in turn.
                        foreach (var (_, tile, _, _) in await s.NavigationTilesAsync(agent, x, y))
                        {
                            // Only the first GroundCount polygons are examined, and each is read
                            // as a triangle with three edges.
                            for (int p = 0; p < tile.GroundCount; p++)
                            {
                                for (int e = 0; e < 3; e++)
                                {
                                    // Only edges whose neighbour value is 0 are kept.
                                    if (tile.Polys[p].Neighbour(e) != 0) continue;
                                    var from = tile.Vertices[(int)tile.Polys[p].Vertex(e)];
                                    // The modulo wraps the third edge back to vertex 0.
                                    var to = tile.Vertices[(int)tile.Polys[p].Vertex((e + 1) % 3)];
                                    var mid = new Vector2((from.X + to.X) / 2f, (from.Y + to.Y) / 2f);
                                    // The filter tests the edge's 2D midpoint, so an edge that
                                    // crosses the circle but has its midpoint outside is dropped.
                                    if (Vector2.Distance(mid, new Vector2(center.X, center.Y)) <= radius)
                                        edges.Add(new { from = A(from), to = A(to) });
                                }
                            }
                        }
                    }
                }
                return new { ok = true, edges };
            }
            case "api.nav.at":
            {
                var position = OptV3(c, "position") ?? throw new ArgumentException("position: [x, y, z]");
                // The hit test casts straight down from the position; a miss is an ordinary
                // result, not an error.
                if (s.NavigationHit(position, -Vector3.UnitZ) is not { } hit) return new { ok = true, hit = false };
                return new
                {
                    ok = true,
                    hit = true,
                    position = A(hit.point),
                    area = hit.area.ToString().ToLowerInvariant(),
                    tile = new[] { hit.tile.X, hit.tile.Y },
                    flagged = hit.changed
                };
            }
            // Any op not matched above throws, naming the op.
            default: throw new ArgumentException("Unknown navigation operation: " + op);
        }
    }
}
