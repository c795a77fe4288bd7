/*
 * Builds one session's sector statistics. It loads the track's split gates and start/finish line,
 * fetches lap track points only when some gate exists, derives each lap's splits, and passes the
 * rows to SessionSectorSummary.Compute. Without a track, every lap gets empty splits and the
 * sector count is zero.
 */
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Core.Storage;

namespace Lorvodor.Core.Analysis;

public static class SessionAnalysis
{
    public static SessionSectorSummary BuildSectorSummary(ITelemetryStore db, long sessionId)
    {
        var trackId = db.GetSessionTrackId(sessionId);

        var gates = trackId is null
            ? new List<SectorGate>()
            : db.GetTrackSectorSplits(trackId.Value)
                .Select(g => new SectorGate(g.SplitAfterSector, g.GateAx, g.GateAz, g.GateBx, g.GateBz))
                .ToList();

        var startFinish = trackId is null ? null : db.GetTrackStartFinish(trackId.Value);
        var startFinishGate = startFinish is null
            ? (SectorGate?)null
            : new SectorGate(0, startFinish.GateAx, startFinish.GateAz, startFinish.GateBx, startFinish.GateBz);

        // N split gates cut a lap into N+1 sectors, so 2 gates give 3 sectors. With no gates there
        // are no sectors.
        var sectorCount = gates.Count == 0 ? 0 : gates.Count + 1;
        var points = gates.Count == 0 && startFinishGate is null
            ? new Dictionary<long, List<LapTrackPoint>>()
            : db.GetSessionLapTrackPoints(sessionId);

        var laps = db.GetLaps(sessionId)
            .Select(l =>
            {
                points.TryGetValue(l.Id, out var pts);
                // When the lap can't be checked, because it has no points or the track has no
                // start/finish gate, it counts as starting at the line.
                var startsAtLine = pts == null
                    || startFinishGate is null
                    || SectorTiming.StartsAtLine(pts, startFinishGate.Value);

                // With no gates or no points the list stays empty, and Compute skips such laps for
                // every sector.
                var sectorTimes = gates.Count == 0 || pts == null
                    ? new List<int?>()
                    : SectorTiming.ComputeSectorTimes(GamePauses.Collapse(pts), gates, l.LapTimeMs).ToList();

                // A lap that doesn't start at the line has an incomplete first sector,
                // which would otherwise compare unfairly against the others.
                if (!startsAtLine && sectorTimes.Count > 0)
                    sectorTimes[0] = null;

                // A lap is valid only when its off-track event count is zero or unrecorded.
                return new LapSectorTimes(
                    l.Id,
                    l.LapNumber,
                    l.LapTimeMs,
                    l.OffTrackEvents is null or 0,
                    startsAtLine,
                    sectorTimes);
            })
            .ToList();

        return SessionSectorSummary.Compute(laps, sectorCount);
    }
}
