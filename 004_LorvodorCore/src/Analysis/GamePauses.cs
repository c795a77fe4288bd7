using Lorvodor.Core.Storage;

namespace Lorvodor.Core.Analysis;

/// <summary>In-game pause gaps: long gaps between samples while the car did not move, taken off the session time.</summary>
public static class GamePauses
{
    /// <summary>At least this many ticks between samples for a gap at all (~0.5 s).</summary>
    public const int MinTicks = 30;
    /// <summary>And only when the car stayed within this many metres across the whole gap: anything bigger is real motion.</summary>
    public const double MaxMoveM = 1.0;

    /// <summary>Each frame's session time (ticks) with the game's pauses run off it.</summary>
    public static long[] Ticks(IReadOnlyList<FrameRecord> frames) =>
        Ticks(frames.Count, i => frames[i].PacketId, i => frames[i].PosX, i => frames[i].PosZ);

    /// <summary>The same track points with each one's time replaced by its session time with the pauses run off it.</summary>
    public static List<LapTrackPoint> Collapse(IReadOnlyList<LapTrackPoint> points)
    {
        long[] ticks = Ticks(points.Count, i => points[i].PacketId, i => points[i].X, i => points[i].Z);
        // The tick is narrowed back to int to fit the point's PacketId.
        return points.Select((p, i) => p with { PacketId = (int)ticks[i] }).ToList();
    }

    private static long[] Ticks(int count, Func<int, long> packet, Func<int, double> x, Func<int, double> z)
    {
        long[] ticks = new long[count];
        long paused = 0;
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                // Both conditions must hold: a long gap with the car still. A long gap while
                // moving is kept as real time.
                long gap = packet(i) - packet(i - 1);
                double dx = x(i) - x(i - 1), dz = z(i) - z(i - 1);
                // Squared distances avoid a square root; MaxMoveM 1.0 compares against 1.0.
                if (gap >= MinTicks && dx * dx + dz * dz < MaxMoveM * MaxMoveM)
                    paused += gap;
            }
            // Paused time accumulates, so every later frame shifts back by all earlier pauses;
            // packets 0, 10, 100 with the 90-tick still gap give 0, 10, 10.
            ticks[i] = packet(i) - paused;
        }
        return ticks;
    }
}
