/*
 * Tests the lap analyses on stored and hand-built frames: sector times through a track's saved
 * gates, the skill report split at the catalog's corners, wheel slip events, pause collapsing,
 * track-limit summaries and pushed-out boundary edges. The database tests open a TelemetryDatabase
 * in a TempFolder, create a session on track 63 and store laps with SaveCompletedLap before asking
 * for the analysis. The other tests call the static helpers directly.
 */
using System.Text.Json;
using Lorvodor.Core.Analysis;
using Lorvodor.Core.Storage;

namespace Lorvodor.Tests;

public sealed class AnalysisTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>A straight 300 m lap along X, a frame every 10 m, each third of it taking <paramref name="steps"/> ticks a frame.</summary>
    private static (List<FrameRecord> Frames, int LapTimeMs) Straight(params int[] steps)
    {
        var frames = new List<FrameRecord>();
        var packet = 100;
        for (var i = 0; i <= 30; i++)
        {
            // Frame i takes its step from the third it ends in: frames 1–10 use steps[0], 11–20
            // steps[1] and 21–30 steps[2]. So Straight(1, 3, 1) spans 10, 30 and 10 ticks over its
            // thirds, 50 in all.
            if (i > 0) packet += steps[(i - 1) / 10];
            frames.Add(new FrameRecord { PacketId = packet, DistanceMeters = i * 10, PosX = i * 10, PosZ = 0 });
        }
        // The lap time is the whole tick span times SectorTiming.GameTickMs, rounded, plus 20 ms.
        return (frames, (int)Math.Round((packet - 100) * SectorTiming.GameTickMs) + 20);
    }

    // Job 21: sector times through the track's saved gates, the best of each and the ideal lap.
    [Fact]
    public void SectorSummaryUsesTheSavedGates()
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        var session = db.CreateSession("S", 3412, DateTimeOffset.Now, 1);
        db.UpdateSessionTrack(session, 63);
        // Gates cross the X axis at 100 m and 200 m, passed with sector 2 first. Lap A's slow
        // middle third shows as its second sector only if they are taken in number order.
        db.SaveTrackSectorSplits(63, [(2, 200, -10, 200, 10), (1, 100, -10, 100, 10)]);
        db.SaveTrackStartFinish(63, 0, -10, 0, 10, 1, 0);
        var (a, aTime) = Straight(1, 3, 1);
        // Tick spans are 10/30/10 for lap A, 20/10/10 for lap B and 10/10/10 for lap C.
        var (b, bTime) = Straight(2, 1, 1);
        var (c, cTime) = Straight(1, 1, 1);
        var lapA = db.SaveCompletedLap(session, 2, 2, aTime, 300, 40, 60, a, new OffTrackSummary(0, 0));
        var lapB = db.SaveCompletedLap(session, 3, 3, bTime, 300, 40, 60, b, new OffTrackSummary(0, 0));
        db.SaveCompletedLap(session, 4, 4, cTime, 300, 40, 60, c, new OffTrackSummary(1, 4));   // fastest, but off track
        // Lap 5 starts 50 m past the line: its first sector is not a whole one.
        var late = Straight(1, 1, 1).Frames.Skip(5).ToList();
        db.SaveCompletedLap(session, 5, 5, cTime + 1000, 250, 40, 60, late, new OffTrackSummary(0, 0));

        var summary = SessionAnalysis.BuildSectorSummary(db, session);
        Assert.Equal(3, summary.SectorCount);
        var timesA = summary.Laps[0].SectorTimesMs;
        Assert.InRange(timesA.Sum(t => t!.Value), aTime - 2, aTime + 2);
        Assert.True(timesA[1] > timesA[0]);
        // Sector 1 is A's 10 ticks against B's 20, and sector 2 is B's 10 against A's 30. Sector 3
        // ties at 10 and goes to lap A.
        Assert.Equal([(1, lapA), (2, lapB), (3, lapA)], summary.BestSectors.Select(s => (s.SectorNumber, s.LapId)));
        Assert.Equal(summary.BestSectors.Sum(s => s.TimeMs), summary.IdealLapMs);
        // The ideal lap is 30 ticks of best sectors, under B's 40 and A's 50. The best real lap is
        // B, since C is invalid.
        Assert.True(summary.IdealLapMs < Math.Min(aTime, bTime));
        Assert.Equal((Math.Min(aTime, bTime), lapB), (summary.BestLapMs!.Value, summary.BestLapId!.Value));
        Assert.False(summary.Laps[2].IsValid);
        Assert.False(summary.Laps[3].StartsAtLine);
        Assert.Null(summary.Laps[3].SectorTimesMs[0]);
    }

    [Fact]
    public void SkillReportSplitsTheLapAtTheCatalogsCorners()
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        var session = db.CreateSession("S", 3412, DateTimeOffset.Now, 1);
        db.UpdateSessionTrack(session, 63);
        // Sorted, the times are 60000, 60200, 60500, 60800, 61000, so the median is 60500. The
        // expected 300 matches the median of the distances from it: 0, 300, 300, 500, 500.
        var lapTimes = new[] { 60000, 60500, 61000, 60200, 60800 };
        for (var k = 0; k < lapTimes.Length; k++)
        {
            // Each lap is one circle of radius 318 m in 200 frames a π/100 step apart, with
            // DistanceMeters rising 10 m a frame.
            var frames = Enumerable.Range(0, 200).Select(i => new FrameRecord
            {
                PacketId = 1000 * k + i * 18, DistanceMeters = i * 10,
                PosX = (float)(318 * Math.Cos(i * Math.PI / 100)), PosZ = (float)(318 * Math.Sin(i * Math.PI / 100)),
                SpeedKmh = 120, Throttle = 1, Gear = 4,
            }).ToList();
            db.SaveCompletedLap(session, k + 2, k + 2, lapTimes[k], 2000, 40, 60, frames, new OffTrackSummary(0, 0));
        }

        var report = db.GetSessionSkill(session)!;
        Assert.Equal((5, 5, 60500, 300), (report.LapsTimed, report.LapsCounted, report.MedianLapMs!.Value, report.ConsistencyMs!.Value));
        // Tsukuba's six corners, the pit straight left out.
        Assert.Equal(["T1", "T2", "T3", "T4", "T5", "T6"], report.Segments.Select(s => s.Label));
        Assert.Equal(0.0, report.Segments[0].From);
        // The first segment starts the lap and ends at 0.17, halfway between 0.12 and 0.22.
        Assert.Equal((0.12 + 0.22) / 2, report.Segments[0].To, 6);
        Assert.Equal(5, report.Laps.Count);
        Assert.Null(db.GetSessionSkill(999));
    }

    [Fact]
    public void WheelSlipFindsLockupsUnderBrakeAndWheelspinUnderPower()
    {
        var frames = new List<FrameRecord>();
        var extras = new List<FrameExtraData?>();
        for (var i = 0; i < 120; i++)
        {
            // Frames 50–55 brake with the front-left wheel slow, and frames 80–83 take full
            // throttle with the rear-right wheel fast. Every other frame has all four wheels
            // alike.
            var locking = i is >= 50 and <= 55;
            var spinning = i is >= 80 and <= 83;
            frames.Add(new FrameRecord { PacketId = i, SpeedKmh = 108, Brake = locking ? 0.8f : 0, Throttle = spinning ? 1 : 0.5f });
            // 30 m/s over a 0.3 m tyre is 100 rev/s; the locking front-left turns at half that.
            extras.Add(new FrameExtraData
            {
                WheelRevsFL = locking ? 50 : 100, WheelRevsFR = 100, WheelRevsRL = 100, WheelRevsRR = spinning ? 150 : 100,
                TyreRadiusFL = 0.3f, TyreRadiusFR = 0.3f, TyreRadiusRL = 0.3f, TyreRadiusRR = 0.3f,
            });
        }

        var events = WheelSlip.Events(frames, extras)!;
        Assert.Equal(2, events.Count);
        Assert.Equal((true, 50, 55, "FL"), (events[0].Lockup, events[0].Start, events[0].End, events[0].Wheel));
        // The locking wheel's 50 against the others' 100 gives the peak slip of -0.5.
        Assert.Equal(-0.5, events[0].PeakSlip, 3);
        Assert.Equal((false, 80, 83, "RR"), (events[1].Lockup, events[1].Start, events[1].End, events[1].Wheel));
        // The same data cut to 99 frames, though still holding both events, gives null.
        Assert.Null(WheelSlip.Events(frames.Take(99).ToList(), extras.Take(99).ToList()));
    }

    [Fact]
    public void PausesOffTrackAndPushedOutEdges()
    {
        var frames = new List<FrameRecord>
        {
            new() { PacketId = 0, PosX = 0 }, new() { PacketId = 10, PosX = 5 },
            new() { PacketId = 100, PosX = 5.5f }, new() { PacketId = 140, PosX = 50 },
        };
        // The 90 ticks between packets 10 and 100 move the car only 0.5 m, so they are taken out
        // and later ticks shift back by 90, turning 140 into 50. The 40 ticks that cover 44.5 m
        // are kept.
        Assert.Equal([0L, 10, 10, 50], GamePauses.Ticks(frames));
        Assert.Equal([0, 10, 10, 50], GamePauses.Collapse(frames.Select(f => new LapTrackPoint(f.PacketId, f.PosX, f.PosZ)).ToList()).Select(p => p.PacketId));

        Assert.Equal(new OffTrackSummary(2, 3), TrackLimits.Summarize(["GGSS", "SSSS", "TTTT", "GSGS", null, "GG"]));
        Assert.False(new OffTrackSummary(2, 3).IsValid);
        Assert.False(TrackLimits.IsAllWheelsOffTrack("GGST"));

        var ring = Enumerable.Range(0, 40).Select(i => ((float)(100 * Math.Cos(i * Math.PI / 20)), (float)(100 * Math.Sin(i * Math.PI / 20)))).ToList();
        static double Radius((float x, float y) p) => Math.Sqrt(p.x * p.x + p.y * p.y);
        // The ends of the open trace bend their normals a little: within half a metre.
        Assert.All(BoundaryTrace.PushOut(ring, 2, outer: true), p => Assert.InRange(Radius(p), 101.5, 102.01));
        Assert.All(BoundaryTrace.PushOut(ring, 2, outer: false), p => Assert.InRange(Radius(p), 97.99, 98.5));
        // Counter to its winding, the other edge decides which side is away from the track.
        var outside = ring.Select(p => (p.Item1 * 1.1f, p.Item2 * 1.1f)).ToList();
        // Given the outer edge at 110 m, pushing "outward" moves away from that edge, to about 98
        // m.
        Assert.All(BoundaryTrace.PushOut(ring, 2, outer: true, otherSide: outside), p => Assert.InRange(Radius(p), 97.99, 98.5));
        Assert.Equal(ring, BoundaryTrace.PushOut(ring, 0, outer: true));
    }
}
