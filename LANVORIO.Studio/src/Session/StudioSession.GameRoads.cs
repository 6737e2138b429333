using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

/// <summary>Shaping the game's own placed pieces (see `RoadBuilder`).</summary>
internal sealed partial class StudioSession
{
    public string? RebuildGameRoad(SourcePlacement piece, MeshReference? type = null)
    {
        // Only a placed mesh with a deformation can be rebuilt. Anything else returns null and
        // changes nothing.
        if (piece.Mesh is not { } placed || piece.Deformation.IsDefaultOrEmpty) return null;
        // The committed game view sees every edited and moved piece where
        // it stands: an edit in flight falls within matching range of nothing.
        Dictionary<string, SourcePlacement> pieces = Document.Objects()
            .Where(o => !o.Deleted && o.Original?.Deformation is { IsDefaultOrEmpty: false })
            .ToDictionary(o => o.Id, o => o.Original);
        // The pieces in the order the road runs, each flagged when its control line runs against
        // that order.
        LinkedList<(SourcePlacement Piece, bool Reversed)> chain = new();
        chain.AddFirst((piece, false));
        HashSet<string> used = [piece.Id];
        Vector3 Tail() => GameRoadPieces.Line(chain.Last!.Value.Piece)[^1];
        Vector3 Head() => GameRoadPieces.Line(chain.First!.Value.Piece)[0];
        static Vector3 TailOf(SourcePlacement p) => GameRoadPieces.Line(p)[^1];
        static Vector3 HeadOf(SourcePlacement p) => GameRoadPieces.Line(p)[0];
        // At most 64 pieces are added on each side, so a chain holds at most 129 pieces, even if
        // the links close into a loop.
        for (int i = 0; i < 64; i++)
        {
            Vector3 tail = Tail();
            SourcePlacement? next = pieces.Values.FirstOrDefault(o => !used.Contains(o.Id)
                && RoadBuilder.PiecesLink(o, placed.Path, tail));
            if (next is null) break;
            // Reversed unless the link is at its head: the tail of what has
            // been gathered meets the head of the next.
            chain.AddLast((next, Vector3.Distance(HeadOf(next), tail) >= 0.3f));
            used.Add(next.Id);
        }
        for (int i = 0; i < 64; i++)
        {
            Vector3 head = Head();
            SourcePlacement? previous = pieces.Values.FirstOrDefault(o => !used.Contains(o.Id)
                && RoadBuilder.PiecesLink(o, placed.Path, head));
            if (previous is null) break;
            // Reversed unless its tail is within 0.3 of the chain's head.
            chain.AddFirst((previous, Vector3.Distance(TailOf(previous), head) >= 0.3f));
            used.Add(previous.Id);
        }
        // What the game drew: each piece's whole control line at its actual
        // height, in the order the chain runs.
        List<Vector3> drawn = [];
        foreach ((SourcePlacement p, bool reversed) in chain)
        {
            ImmutableArray<Vector3> points = GameRoadPieces.Line(p);
            IEnumerable<Vector3> strip = reversed ? points.Reverse() : points;
            // Every piece after the first drops its first point, the joint it shares with the end
            // of the line so far.
            drawn.AddRange(drawn.Count == 0 ? strip : strip.Skip(1));
        }
        // Only a piece rebuilt without an explicit type can count as a cable. A cable gets no
        // banking.
        bool cable = type is null && CableBending.IsCable(piece.Mesh.Path);
        // At the pieces' own banking (reversed ones tilt the other way),
        // averaged over the pieces.
        float banking = cable ? 0 : chain.Average(c => RoadBuilder.Banking(c.Piece.Transform, c.Piece.Deformation)
            * (c.Reversed ? -1 : 1));
        // Banking is kept to one decimal, so 2.36 becomes 2.4.
        RoadDefinition road = new(EditorDocument.NewRoadId(), piece.Name,
            type ?? piece.Mesh with { Appearance = "default" }, ImmutableCollectionsMarshal.AsImmutableArray(drawn.ToArray()))
        { Banking = MathF.Round(banking, 1) };
        string? id = null;
        // All removals and the new road go in one Apply. If it fails, null is returned and nothing
        // is selected.
        if (!Apply(() =>
        {
            Document.RemoveObject(piece.Id);
            foreach (SourcePlacement other in chain.Select(c => c.Piece))
                if (other.Id != piece.Id) Document.RemoveObject(other.Id);
            Document.AddRoad(road);
            id = road.Id;
        })) return null;
        SelectRoad(id);
        Status = cable
            ? chain.Count == 1 ? Loc.T("Cable ready to edit.")
            : Loc.F("{0} connected cables rebuilt as one editable cable.", chain.Count)
            : chain.Count == 1 ? Loc.T("Road piece ready to edit.")
            : Loc.F("{0} connected road pieces rebuilt as one editable road.", chain.Count);
        return id;
    }

    /// <summary>The game's own placed pieces (see `RoadBuilder`) this
    /// road's ends meet: what a road the generator shaped over them keeps
    /// standing in for, so the pieces reappear themselves the moment the
    /// road is gone. Each listed once.</summary>
    public IReadOnlyList<SourcePlacement> GameRoadsMetBy(string roadId)
    {
        List<SourcePlacement> found = [];
        foreach (Junction junction in Junctions.Junctions.Where(j => j.Arms.Any(a => a.RoadId == roadId)))
            foreach (JunctionArm arm in junction.Arms.Where(a => !a.Trimmed && a.RoadId.StartsWith("game:", StringComparison.Ordinal)))
            {
                SourcePlacement? piece = Document.TryGetObject(arm.RoadId["game:".Length..])?.Original;
                // Junctions can list the same piece on several arms; it is kept once, by id.
                if (piece is not null && !found.Any(f => f.Id == piece.Id))
                    found.Add(piece);
            }
        return found;
    }
}
