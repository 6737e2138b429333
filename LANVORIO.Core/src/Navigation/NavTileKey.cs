using System.Globalization;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// Identifies a streamed navigation tile for one agent kind:
/// <c>h_{X}_{Y}_{Slot}</c> for a human tile or <c>v_{X}_{Y}_{Slot}</c> for a
/// vehicle tile, with <b>signed decimal</b> coordinates and a decimal slot id.
/// </summary>
public readonly record struct NavTileKey(NavAgent Agent, int X, int Y, int Slot)
{
    /// <summary>The streaming key string (<c>h_X_Y_slot</c> or <c>v_X_Y_slot</c>).</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{(Agent == NavAgent.Vehicle ? 'v' : 'h')}_{X}_{Y}_{Slot}");

    /// <summary>Parses a streaming key string back into its parts.</summary>
    public static NavTileKey Parse(string key)
    {
        // A negative coordinate contains no underscore, so a well-formed key always splits into
        // exactly four pieces.
        var p = key.Split('_');
        // The prefix check is case-sensitive, so "H_1_2_3" is rejected. Any prefix other than "v"
        // maps to Human below, so this check is the only guard.
        if (p.Length != 4 || p[0] is not ("h" or "v") ||
            !int.TryParse(p[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) ||
            !int.TryParse(p[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(p[3], NumberStyles.None, CultureInfo.InvariantCulture, out var s))
            throw new FormatException("Not a navigation tile key: " + key);
        // The slot was parsed with NumberStyles.None, so a signed or padded slot such as "-1" or "
        // 1" has already thrown. Only X and Y may carry a sign.
        return new(p[0] == "v" ? NavAgent.Vehicle : NavAgent.Human, x, y, s);
    }

    /// <summary>The blocks this tile's X and Y coordinates lie in.</summary>
    public (int X, int Y) Block => (NavTile.Block(X), NavTile.Block(Y));
}
