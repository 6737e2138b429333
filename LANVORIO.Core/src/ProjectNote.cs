/*
 * Holds one note as an immutable record with its kind, trimmed text, an ordered point list and
 * linked object ids. Ids are a one-character prefix followed by digits: Number reads the digits
 * back, and NextId builds the next id from the highest existing one. Bounds gives the box that
 * encloses the points.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace LANVORIO.Core;

/// <summary>Project-scoped map annotation stored in the authoritative project.</summary>
public sealed record ProjectNote(
    string Id,
    NoteKind Kind,
    string Text,
    ImmutableArray<Vector3> Points,
    ImmutableArray<string> ObjectIds,
    bool Resolved = false,
    string Reply = "")
{
    /// <summary>
    /// Skips the first character, so "n12" gives 12; an id whose remaining text is not an integer
    /// gives 0.
    /// </summary>
    public int Number => int.TryParse(Id.AsSpan(1), out int n) ? n : 0;

    /// <summary>
    /// Null objectIds becomes an empty array; both sequences are copied once by ToArray and wrapped
    /// as they are.
    /// </summary>
    public static ProjectNote Create(string id, NoteKind kind, string text, System.Collections.Generic.IEnumerable<Vector3> points,
        System.Collections.Generic.IEnumerable<string>? objectIds = null) => new(id, kind, text.Trim(),
            ImmutableCollectionsMarshal.AsImmutableArray(points.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray((objectIds ?? System.Array.Empty<string>()).ToArray()));

    public (Vector3 Min, Vector3 Max)? Bounds()
    {
        // With no points there is no box, so this returns null rather than a zero-size box.
        if (Points.Length == 0) return null;
        Vector3 min = Points[0], max = Points[0];
        foreach (Vector3 p in Points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        return (min, max);
    }

    public static string NextId(System.Collections.Generic.IEnumerable<string> existing)
    {
        int max = 0;
        // For ids "n3", "n7" and "x" the maximum is 7, giving "n8"; an empty sequence gives "n1".
        foreach (string id in existing) max = System.Math.Max(max, int.TryParse(id.AsSpan(1), out int n) ? n : 0);
        return "n" + (max + 1);
    }
}
