using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Core.Analysis;

/// <summary>One lap's worth of split times.</summary>
public sealed record LapSectorTimes(
    long LapId,
    int LapNumber,
    int? LapTimeMs,
    bool IsValid,
    bool StartsAtLine,
    IReadOnlyList<int?> SectorTimesMs);

/// <summary>The fastest recorded time of one sector across all valid laps, and the lap that set it.</summary>
public sealed record BestSector(int SectorNumber, int TimeMs, long LapId, int LapNumber);

/// <summary>
/// Session-wide sector statistics: every lap's splits, the best time of each sector, and the
/// ideal lap (the one you'd get by stitching each sector's fastest time together).
/// </summary>
public sealed record SessionSectorSummary(
    int SectorCount,
    IReadOnlyList<LapSectorTimes> Laps,
    IReadOnlyList<BestSector> BestSectors,
    int? IdealLapMs,
    int? BestLapMs,
    long? BestLapId)
{
    /// <summary>
    /// Laps may carry fewer splits than sectorCount; missing or null splits are skipped. Invalid
    /// laps never set a best sector or the best lap.
    /// </summary>
    public static SessionSectorSummary Compute(IReadOnlyList<LapSectorTimes> laps, int sectorCount)
    {
        var bestSectors = new List<BestSector>();

        for (var sector = 0; sector < sectorCount; sector++)
        {
            BestSector? best = null;
            foreach (var lap in laps)
            {
                // A lap with fewer splits than the sector index is skipped for this sector rather
                // than failing.
                if (!lap.IsValid || sector >= lap.SectorTimesMs.Count) continue;
                var time = lap.SectorTimesMs[sector];
                if (time is null) continue;
                // Strict less-than keeps the earliest lap in list order when two laps tie on a
                // sector time.
                if (best is null || time.Value < best.TimeMs)
                    best = new BestSector(sector + 1, time.Value, lap.LapId, lap.LapNumber);
            }
            // A sector no valid lap timed is left out, so BestSectors can be shorter than
            // sectorCount.
            if (best is not null) bestSectors.Add(best);
        }

        // The ideal lap needs a best time for every sector; with one missing, or with zero
        // sectors, it stays null. Example: bests 31200, 40850 and 28400 give 100450.
        int? idealLapMs = sectorCount > 0 && bestSectors.Count == sectorCount
            ? bestSectors.Sum(b => b.TimeMs)
            : null;

        var bestLap = laps
            .Where(l => l.IsValid && l.LapTimeMs is not null)
            .OrderBy(l => l.LapTimeMs)
            .FirstOrDefault();

        // When the fastest lap set every best sector itself, the ideal lap is that lap's own time.
        if (idealLapMs is not null
            && bestLap is not null
            && bestSectors.All(b => b.LapId == bestLap.LapId))
        {
            // The lap time replaces the split sum, so rounding in the splits can't make the ideal
            // differ from that lap.
            idealLapMs = bestLap.LapTimeMs;
        }

        return new SessionSectorSummary(
            sectorCount,
            laps,
            bestSectors,
            idealLapMs,
            bestLap?.LapTimeMs,
            bestLap?.LapId);
    }
}
