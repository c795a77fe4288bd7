/*
 * These tests run start-line crossings through TrackDetector. A crossing is a segment from one
 * point to the next, and it is matched against KnownTrackBoundary lines and their bounding boxes.
 * They cover the direction filter, ranking by box overlap, merging of nearby lines, and replacing
 * and renumbering custom tracks. They also check SessionTrackMatcher over consecutive laps and
 * KnownTrackBoundaryLoader's CSV parsing and embedded list.
 */
using Lorvodor.Core.Analysis;
using Lorvodor.Core.Telemetry;
using Lorvodor.Core.TrackDetection;

namespace Lorvodor.Tests;

public sealed class TrackDetectionTests
{
    // A start line across x = 0 between z = -10 and 10, crossed in +X.
    private static KnownTrackBoundary Track(int id, float size, string direction = "PX", float p1z = -10) =>
        new(id, 0, p1z, 0, 10, direction, -size, -size, size, size);

    /// <summary>
    /// These two points sit either side of x = 0 at z = 0, inside the line's z range, moving in +X.
    /// </summary>
    private static readonly Vector3 From = new(-1, 0, 0), To = new(1, 0, 0);

    // Job 18: the crossing's direction picks the candidates, the bounding boxes rank them.
    [Fact]
    public void MatchesFollowTheCrossingDirectionAndRankByOverlap()
    {
        var detector = new TrackDetector([Track(1, 500), Track(2, 400, p1z: -20), Track(3, 500, "NX", p1z: -30)]);
        // Track 3 is left out because it is stored as NX. Track 2's 800 m box inside the 1000 m
        // query box gives an IoU of 640000 / 1000000 = 0.64.
        var matches = detector.FindMatches(From, To, (-500, -500, 500, 500), 3, 0.5);
        Assert.Equal([1, 2], matches.Select(m => m.TrackId));
        Assert.Equal(1.0, matches[0].IoU, 6);
        Assert.Equal(0.64, matches[1].IoU, 6);
        // With 0.02 as the last argument only one match is left, where 0.5 kept both.
        Assert.Single(detector.FindMatches(From, To, (-500, -500, 500, 500), 3, 0.02));
        // Swapping the points makes the crossing run in -X, which only track 3 accepts.
        Assert.Equal([3], detector.FindMatches(To, From, (-500, -500, 500, 500)).Select(m => m.TrackId));
        // Both points are on the same side of x = 0, so there is no crossing.
        Assert.Empty(detector.FindMatches(new Vector3(5, 0, 0), new Vector3(6, 0, 0), (-500, -500, 500, 500)));
    }

    [Fact]
    public void StartLinesWithinFiveMetresMergeIntoTheLowestId()
    {
        // The lines start 3 m apart, so they merge and only id 4 is reported.
        var detector = new TrackDetector([Track(9, 500), Track(4, 480, p1z: -13)]);
        Assert.Equal([4], detector.FindMatches(From, To, (-480, -480, 480, 480)).Select(m => m.TrackId));
    }

    [Fact]
    public void CustomTracksAreReplacedAndRenumbered()
    {
        var detector = new TrackDetector([]);
        var first = Track(1000001, 500);
        detector.ReplaceCustomTracks([], [first]);
        // The second replace removes the first track and adds 1000002 in its place.
        detector.ReplaceCustomTracks([first], [Track(1000002, 500)]);
        Assert.Equal([1000002], detector.FindMatches(From, To, (-500, -500, 500, 500)).Select(m => m.TrackId));
        detector.ChangeTrackId(1000002, 63);
        detector.AddCustomTrack(Track(1000003, 200, "PX", p1z: -30));
        // The 200 m box scores 400² / 1000² = 0.16. With a last argument of 1 it still matches,
        // ranked after 63, which scores 1.0.
        Assert.Equal([63, 1000003], detector.FindMatches(From, To, (-500, -500, 500, 500), 3, 1).Select(m => m.TrackId));
    }

    [Fact]
    public void SessionMatcherPairsBackToBackLapsOnly()
    {
        var detector = new TrackDetector([Track(7, 300)]);
        // Each lap ends at x = -1 and starts at x = 1. Joining one lap's end to the next lap's
        // start crosses x = 0 in +X.
        LapPath Lap(int number) => new(number, [new LapTrackPoint(1, 1, 0), new LapTrackPoint(2, 300, 300), new LapTrackPoint(3, -300, -300), new LapTrackPoint(4, -1, 0)]);
        Assert.Equal(7, SessionTrackMatcher.Match(detector, [Lap(2), Lap(3)]));
        Assert.Null(SessionTrackMatcher.Match(detector, [Lap(2), Lap(4)]));
        Assert.Null(SessionTrackMatcher.Match(detector, [Lap(2)]));
    }

    [Fact]
    public void BoundaryLoaderReadsColumnsByNameAndShipsTheEmbeddedList()
    {
        // The header is in a different order and case, the direction is quoted, and the trailing
        // blank lines yield no rows.
        var parsed = KnownTrackBoundaryLoader.Parse(new StringReader(
            "maxy,TRACK,P1X,P1Y,P2X,P2Y,DIRECTION,MINX,MINY,MAXX\n4,12,1.5,-2,3,4,\"NY\",-1,-2,3\n\n"));
        // The leading maxy column (4) ends up as the last field.
        Assert.Equal(new KnownTrackBoundary(12, 1.5f, -2, 3, 4, "NY", -1, -2, 3, 4), Assert.Single(parsed));
        Assert.Empty(KnownTrackBoundaryLoader.Parse(new StringReader("")));
        // A non-numeric track id raises FormatException.
        Assert.Throws<FormatException>(() => KnownTrackBoundaryLoader.Parse(new StringReader("TRACK,P1X,P1Y,P2X,P2Y,DIRECTION,MINX,MINY,MAXX,MAXY\nx,1,1,1,1,PX,1,1,1,1")));
        Assert.Contains(KnownTrackBoundaryLoader.LoadEmbedded(), t => t.TrackId == 63);
    }

    // Every shipped start line can be crossed in the direction it is stored with.
    [Fact]
    public void EveryEmbeddedTrackIsFoundCrossingItsOwnLine()
    {
        var tracks = KnownTrackBoundaryLoader.LoadEmbedded();
        var detector = new TrackDetector(tracks);
        Assert.All(tracks, t =>
        {
            // Any direction other than PX, NX or PY is taken as a step in -Z.
            var (dx, dz) = t.Direction switch { "PX" => (1f, 0f), "NX" => (-1f, 0f), "PY" => (0f, 1f), _ => (0f, -1f) };
            var (x, z) = ((t.P1X + t.P2X) / 2, (t.P1Z + t.P2Z) / 2);
            // Stepping one unit either side of the line's midpoint, with the track's own box as
            // the query box.
            var matches = detector.FindMatches(new Vector3(x - dx, 0, z - dz), new Vector3(x + dx, 0, z + dz), (t.MinX, t.MinZ, t.MaxX, t.MaxZ));
            Assert.Contains(t.TrackId, matches.Select(m => m.TrackId));
        });
    }
}
