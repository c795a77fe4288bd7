/*
 * Runs TelemetryDatabase, the store for sessions, laps and tracks, against a database file in a
 * TempFolder. It covers session and lap editing, frame storage, best-lap rules, per-track
 * outlines, gates, sector data and custom fingerprints. It also covers users, rankings, car usage,
 * settings, and backfilling off-track counts from the surfaces in stored frames. Line() supplies
 * the frames: a straight row along X, stamped with a surface string in their extras when one is
 * given.
 */
using Lorvodor.Core.Analysis;
using Lorvodor.Core.Storage;

namespace Lorvodor.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// The frames sit 10 m apart along X, starting at packet 100. A surface is written into the
    /// extras JSON as surfaceType.
    /// </summary>
    private static List<FrameRecord> Line(int count, string? surface = null) =>
        Enumerable.Range(0, count).Select(i => new FrameRecord
        {
            PacketId = 100 + i, DistanceMeters = i * 10, PosX = i * 10, PosZ = 0, Gear = 3,
            ExtraJson = surface is null ? null : $$"""{"surfaceType":"{{surface}}"}""",
        }).ToList();

    // Job 20: a session and its laps, edited and read back.
    [Fact]
    public void SessionsAndLapsAreEditedAndReadBack()
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        var start = DateTimeOffset.Parse("2026-12-01T10:00:00+01:00");
        var id = db.CreateSession("Mañana", 3412, start, userId: 1, "Time Trial", "RM");
        db.RenameSession(id, "Tarde");
        db.SetSessionGameMode(id, "Sport");
        db.SetSessionGameVersion(id, "1.60");
        db.SetSessionTyreCompound(id, "SS");
        db.SetSessionNotes(id, "Con lluvia");
        db.UpdateSessionTrack(id, 63);
        db.SetTrackName(63, "Tsukuba");
        // The fast lap carries an off-track summary of one event over three frames, while the lap
        // saved next has a clean summary.
        var fast = db.SaveCompletedLap(id, 2, 2, 59000, 1000, 40, 60, Line(5), new OffTrackSummary(1, 3));
        var best = db.SaveCompletedLap(id, 3, 3, 60000, 1000, 38, 60, Line(5), new OffTrackSummary(0, 0));
        db.SaveCompletedLap(id, 4, 4, 50000, 900, 36, 60, Line(5));   // cut short: under 97 % of the longest
        db.SetLapNotes(best, "limpia", ["pb", "seco"]);
        db.EndSession(id, start.AddHours(1));

        var s = Assert.Single(db.GetSessions());
        Assert.Equal(("Tarde", "Sport", "1.60", "SS", "Con lluvia", 63, "Tsukuba"),
            (s.Name, s.GameMode, s.GameVersion, s.TyreCompound, s.Notes, s.TrackId!.Value, s.TrackName));
        // LapCount counts all three laps, but BestLapMs passes over the 59000 lap, which has
        // off-track events, and the short 50000 lap, which leaves 60000.
        Assert.Equal((3, 60000, start.AddHours(1)), (s.LapCount, s.BestLapMs!.Value, s.EndedAt!.Value));
        // The session belongs to user 1, so user 2 has none.
        Assert.Empty(db.GetSessions(userId: 2));
        Assert.Equal((1L, 63, 3412), (db.GetSessionOwnerId(id)!.Value, db.GetSessionTrackId(id)!.Value, db.GetSessionCarCode(id)!.Value));
        Assert.True(db.UserHasSessionOnTrack(1, 63));
        Assert.False(db.UserHasSessionOnTrack(1, 64));

        var laps = db.GetLaps(id);
        Assert.Equal([2, 3, 4], laps.Select(l => l.LapNumber));
        Assert.Equal((1, 3), (laps[0].OffTrackEvents!.Value, laps[0].OffTrackFrames!.Value));
        // A lap saved without a summary has null off-track values rather than zero.
        Assert.Null(laps[2].OffTrackEvents);
        Assert.Equal("limpia", laps[1].Notes);
        Assert.Equal(["pb", "seco"], laps[1].Tags);
        // A lap with no notes set has an empty tag list, not null.
        Assert.Empty(laps[0].Tags);
        Assert.Equal((40f, 60f), (laps[0].FuelStartLevel!.Value, laps[0].FuelStartCapacity!.Value));
        Assert.Equal((2, 59000), (db.GetLap(fast)!.GameLapNumber, db.GetLap(fast)!.LapTimeMs!.Value));
        Assert.Null(db.GetLap(999));
        Assert.Equal(Line(5).Select(f => f.PosX), db.GetFrames(best).Select(f => f.PosX));
        // The stored frame data decodes with LapFrameCodec into the five saved frames.
        Assert.Equal(5, LapFrameCodec.Decode(db.GetLapFramesA2pf(best)!, best, id).Count);
        Assert.Null(db.GetLapFramesA2pf(999));
        // Track points are keyed by lap id.
        Assert.Equal(5, db.GetSessionLapTrackPoints(id)[best].Count);

        db.DeleteSession(id);
        Assert.Empty(db.GetSessions());
        // Deleting the session also removes its laps' frames.
        Assert.Empty(db.GetFrames(best));
    }

    [Fact]
    public void TracksKeepTheirNamesOutlinesGatesAndFingerprints()
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        var session = db.CreateSession("S", 3412, DateTimeOffset.Now, 1);
        db.UpdateSessionTrack(session, 63);
        var lap = db.SaveCompletedLap(session, 2, 2, 60000, 1000, 40, 60, Line(3));

        // A circuit alone gives no name, so GetTrackName falls back to "Track 70". Once a name is
        // set, clearing the circuit keeps that name.
        db.SetTrackCircuit(70, "Circuito nuevo");
        Assert.Equal("Track 70", db.GetTrackName(70));
        db.SetTrackName(70, "Mi óvalo");
        db.SetTrackCircuit(70, null);
        Assert.Equal("Mi óvalo", db.GetTrackName(70));
        // A track the database has never seen gives null.
        Assert.Null(db.GetTrackName(71));

        db.SaveTrackBoundary(63, "outer", [(1f, 2f), (3f, 4f)], lap);
        // Saving the same side again replaces the earlier outline. The outline keeps the number of
        // its source lap and the name of that lap's session.
        db.SaveTrackBoundary(63, "outer", [(5f, 6f)], lap);
        var outline = Assert.Single(db.GetTrackBoundaries(63));
        Assert.Equal(("outer", 2, "S"), (outline.Side, outline.SourceLapNumber!.Value, outline.SourceSessionName));
        Assert.Equal([(5f, 6f)], outline.Points);

        db.SaveTrackSectorSplits(63, [(2, 1, 2, 3, 4), (1, 5, 6, 7, 8)]);
        // The second save replaces the whole set. The first value of each tuple becomes
        // SplitAfterSector and the last becomes GateBz, and the splits come back ordered by
        // sector.
        db.SaveTrackSectorSplits(63, [(2, 1, 2, 3, 4), (1, 5, 6, 7, 9)]);
        Assert.Equal([(1, 9.0), (2, 4.0)], db.GetTrackSectorSplits(63).Select(g => (g.SplitAfterSector, g.GateBz)));

        Assert.Null(db.GetTrackStartFinish(63));
        // The gate's four coordinates come first, then the direction's two, so DirZ reads the
        // final 1.
        db.SaveTrackStartFinish(63, 1, 2, 3, 4, 0, 1);
        Assert.Equal((1.0, 4.0, 1.0), (db.GetTrackStartFinish(63)!.GateAx, db.GetTrackStartFinish(63)!.GateBz, db.GetTrackStartFinish(63)!.DirZ));

        Assert.Null(db.GetTrackSectorReferenceLap(63));
        db.SaveTrackSectorReferenceLap(63, lap);
        Assert.Equal(lap, db.GetTrackSectorReferenceLap(63));

        db.SaveTrackSectorVerification(63, lap, [20000, 21000, 19000]);
        Assert.Equal([20000, 21000, 19000], Assert.Single(db.GetTrackSectorVerifications(63)).SectorTimesMs);
        // Verifications are kept per lap, and deleting that lap's entry leaves none.
        db.DeleteTrackSectorVerification(63, lap);
        Assert.Empty(db.GetTrackSectorVerifications(63));

        // Without a track id, custom fingerprints take CustomTrackIdBase and then the next number
        // up. An explicit id such as 42 is used as given.
        Assert.Equal(TelemetryDatabase.CustomTrackIdBase, db.CreateCustomTrackFingerprint(1, 2, 3, 4, "PX", -5, -5, 5, 5, session));
        Assert.Equal(TelemetryDatabase.CustomTrackIdBase + 1, db.CreateCustomTrackFingerprint(1, 2, 3, 4, "NX", -5, -5, 5, 5, session));
        Assert.Equal(42, db.CreateCustomTrackFingerprint(1, 2, 3, 4, "PY", -5, -5, 5, 5, session, trackId: 42));
        Assert.Equal(["PY", "PX", "NX"], db.GetCustomTrackFingerprints().OrderBy(f => f.TrackId).Select(f => f.Direction));

        var summaries = db.GetTrackSummaries();
        var tsukuba = summaries.Single(t => t.TrackId == 63);
        // The summary reports the outer outline, no inner one, and the two saved splits.
        Assert.Equal((true, false, 2), (tsukuba.HasOuterBoundary, tsukuba.HasInnerBoundary, tsukuba.SectorSplitCount));
        Assert.Equal("Mi óvalo", summaries.Single(t => t.TrackId == 70).Name);
    }

    [Fact]
    public void UsersRankingsSettingsAndTheOffTrackBackfill()
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        // The first user created becomes admin and the next one a plain user.
        var admin = db.CreateUserFirstIsAdmin("Ana", "hash1", DateTimeOffset.Now)!;
        var other = db.CreateUserFirstIsAdmin("Luis", "hash2", DateTimeOffset.Now)!;
        Assert.Equal(("admin", "user"), (admin.Role, other.Role));
        // A name differing only in case is refused with null, and lookups ignore case as well.
        Assert.Null(db.CreateUserFirstIsAdmin("ANA", "x", DateTimeOffset.Now));
        Assert.Equal(admin.Id, db.GetUserByUsername("ana")!.Id);
        Assert.Null(db.GetUserByUsername("nadie"));

        var mine = db.CreateSession("A", 3412, DateTimeOffset.Now, admin.Id);
        var theirs = db.CreateSession("L", 3412, DateTimeOffset.Now, other.Id);
        var elsewhere = db.CreateSession("X", 1219, DateTimeOffset.Now, other.Id);
        foreach (var s in new[] { mine, theirs, elsewhere }) db.UpdateSessionTrack(s, 63);
        db.SaveCompletedLap(mine, 2, 2, 61000, 1000, 40, 60, Line(3), new OffTrackSummary(0, 0));
        db.SaveCompletedLap(theirs, 2, 2, 59000, 1000, 40, 60, Line(3), new OffTrackSummary(2, 9));
        db.SaveCompletedLap(theirs, 3, 3, 60500, 1000, 40, 60, Line(3), new OffTrackSummary(0, 0));
        db.SaveCompletedLap(elsewhere, 2, 2, 50000, 1000, 40, 60, Line(3));
        // Rankings take each user's best lap for track 63 with car 3412. The 59000 lap with
        // off-track events is skipped, so 60500 counts, and the session with car 1219 is left out.
        Assert.Equal([("Ana", 61000), ("Luis", 60500)],
            db.GetRankingCandidates(63, 3412).OrderBy(c => c.Username).Select(c => (c.Username, c.BestLapMs)));
        // Two sessions use car 3412 and one uses 1219.
        Assert.Equal([(3412, 2), (1219, 1)], db.GetCarUsage().Select(c => (c.CarCode, c.SessionCount)));

        Assert.Null(db.GetSetting("k"));
        db.SetSetting("k", "1");
        // Setting the same key again overwrites its value.
        db.SetSetting("k", "2");
        Assert.Equal("2", db.GetSetting("k"));

        // Laps saved before the off-track columns existed get them from their frames' surfaces.
        var old = db.SaveCompletedLap(mine, 3, 3, 62000, 1000, 40, 60,
            [.. Line(2, "GGSS"), .. Line(1, "TTTT"), .. Line(1, "SSSS")]);
        // Two laps were saved without a summary, this one and the lap with car 1219, and the
        // backfill fills in both. The mixed surfaces here work out to two events over three
        // frames.
        Assert.Equal(2, db.BackfillLapOffTrack());
        var backfilled = db.GetLaps(mine).Single(l => l.Id == old);
        Assert.Equal((2, 3), (backfilled.OffTrackEvents!.Value, backfilled.OffTrackFrames!.Value));
        // A second run finds nothing left to fill.
        Assert.Equal(0, db.BackfillLapOffTrack());
    }
}
