/*
 * Defines three private positional records nested inside Automation that carry road, label and
 * object data as immutable values.
 */
using LANVORIO.Core;

namespace LANVORIO.Studio;

#pragma warning disable IDE1006 // Wire names stay lower-case.
internal sealed partial class Automation : IDisposable
{
    /// <summary>
    /// The last three parameters are optional and default to null, false and 0. Record equality
    /// compares the points array by reference, not by its contents.
    /// </summary>
    private sealed record RoadInfo(
        string id,
        string name,
        string type,
        float banking,
        int segments,
        float[][] points,
        RoadGround terrain = null,
        bool overpass = false,
        int junctions = 0);

    private sealed record Label(
        int label,
        string id,
        string name,
        int x,
        int y);

    /// <summary>
    /// Like points in RoadInfo, position is an array, so two instances are equal only when they
    /// share the same array.
    /// </summary>
    private sealed record ObjectInfo(
        string id,
        string name,
        bool canEdit,
        bool deleted,
        bool mismatch,
        int instance,
        int instances,
        int placement,
        ulong sector,
        string mesh,
        float[] position);
}
#pragma warning restore IDE1006
