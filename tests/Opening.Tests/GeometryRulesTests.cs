/*
 * Checks OpeningHallThreshold.Crossed against a doorway centred at z 10 facing +z with width 1. It
 * also checks how RouteContract parses MARK_ route names and tests the main scale.
 */
using System;
using UnityEngine;
using Xunit;
using Zendarex;

// Scene geometry rules: the hall threshold crossing and the route markers.
public class GeometryRulesTests
{
    static readonly Vector3 Centre = new Vector3(0f, 0f, 10f), Through = Vector3.forward;

    [Fact]
    public void ThresholdCountsOnlyAWilledCrossingThroughTheDoorway()
    {
        Vector3 from = new Vector3(0f, 0f, 9.8f), to = new Vector3(0f, 0f, 10.2f);
        // Only the 9.8 to 10.2 step with a forward will counts. A zero will, a backward step, a
        // step stopping at 9.9, one offset by 2 sideways, and a short diagonal step through the
        // centre are all refused.
        Assert.True(OpeningHallThreshold.Crossed(from, to, Through, Centre, Through, 1f));
        Assert.False(OpeningHallThreshold.Crossed(from, to, Vector3.zero, Centre, Through, 1f));
        Assert.False(OpeningHallThreshold.Crossed(to, from, -Through, Centre, Through, 1f));
        Assert.False(OpeningHallThreshold.Crossed(from, from + new Vector3(0f, 0f, .1f), Through, Centre, Through, 1f));
        Assert.False(OpeningHallThreshold.Crossed(from + Vector3.right * 2f, to + Vector3.right * 2f, Through, Centre, Through, 1f));
        Assert.False(OpeningHallThreshold.Crossed(new Vector3(-.3f, 0f, 9.9f), new Vector3(.3f, 0f, 10.05f), Through, Centre, Through, 1f));
    }

    [Fact]
    public void RouteMarkersMustBeCanonicContiguousAndTwoOrMore()
    {
        // Other routes and non-marker names are skipped, and indices come back sorted: 02, 00 and
        // 01 give 0, 1, 2.
        Assert.Equal(new[] { 0, 1, 2 }, RouteContract.ParseIndices(new[] { "MARK_Main_02", "Other", "MARK_Main_00", "MARK_Main_01", "MARK_Forest_00" }, "Main"));
        // Each of a single-digit index, a duplicate, a gap and a lone marker raises
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => RouteContract.ParseIndices(new[] { "MARK_Main_00", "MARK_Main_1" }, "Main"));
        Assert.Throws<ArgumentException>(() => RouteContract.ParseIndices(new[] { "MARK_Main_00", "MARK_Main_00" }, "Main"));
        Assert.Throws<ArgumentException>(() => RouteContract.ParseIndices(new[] { "MARK_Main_00", "MARK_Main_02" }, "Main"));
        Assert.Throws<ArgumentException>(() => RouteContract.ParseIndices(new[] { "MARK_Main_00" }, "Main"));
        // Only the (18, 2, 24) extent matches. A height of 4, or (10, 0, 10), does not.
        Assert.True(RouteContract.MainScaleMatches(Vector3.zero, new Vector3(18f, 2f, 24f)));
        Assert.False(RouteContract.MainScaleMatches(Vector3.zero, new Vector3(18f, 4f, 24f)));
        Assert.False(RouteContract.MainScaleMatches(Vector3.zero, new Vector3(10f, 0f, 10f)));
    }
}
