/*
 * Checks TrafficGeometry on a polyline: its length, the station of a point along it, and a
 * sideways offset.
 */
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class TrafficTests
{
    [Fact]
    public void LaneLengthStationAndOffsetFollowTheLine()
    {
        Vector3[] lane = [new(0, 0, 0), new(3, 4, 0), new(3, 4, 2)];
        // Segments of 5 (a 3-4-5 triangle) and 2 give 7. The point (1.5, 2, 0) is halfway along
        // the first segment, at station 2.5.
        Assert.Equal(7f, TrafficGeometry.Length(lane), 4);
        Assert.Equal(2.5f, TrafficGeometry.Station(lane, new(1.5f, 2f, 0)), 4);

        // Positive offsets lie left of travel and keep each point's height.
        var left = TrafficGeometry.Offset([new(0, 0, 1), new(10, 0, 1)], 2f);
        Assert.Equal([new Vector3(0, 2, 1), new Vector3(10, 2, 1)], left);
    }
}
