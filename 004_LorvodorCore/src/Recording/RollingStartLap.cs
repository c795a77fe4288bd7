using Lorvodor.Core.Analysis;
using Lorvodor.Core.Storage;

namespace Lorvodor.Core.Recording;

/// <summary>Detects the rolling-start lap: the first lap of a game session whose start and end aren't on top of each
/// other (see the comment in <see cref="SessionRecorder"/>).</summary>
public static class RollingStartLap
{
    /// <summary>Tolerance for "start and end are the same physical place".</summary>
    private const double SameSpotMeters = 30.0;

    /// <summary>
    /// Only game lap 1 can qualify; any other lap number returns false regardless of positions.
    /// </summary>
    public static bool Is(int gameLapNumber, double firstX, double firstZ, double lastX, double lastZ)
    {
        if (gameLapNumber != 1)
        {
            return false;
        }

        var dx = firstX - lastX;
        var dz = firstZ - lastZ;
        // Distance is measured in the horizontal X/Z plane only; height is ignored. Exactly 30 m
        // counts as the same spot.
        return Math.Sqrt(dx * dx + dz * dz) > SameSpotMeters;
    }

    /// <summary>
    /// An empty list is never a rolling-start lap; otherwise the first and last frames are
    /// compared.
    /// </summary>
    public static bool Is(int gameLapNumber, IReadOnlyList<FrameRecord> frames)
        => frames.Count > 0 && Is(gameLapNumber, frames[0].PosX, frames[0].PosZ, frames[^1].PosX, frames[^1].PosZ);

    public static bool Is(int gameLapNumber, IReadOnlyList<LapTrackPoint> points)
        => points.Count > 0 && Is(gameLapNumber, points[0].X, points[0].Z, points[^1].X, points[^1].Z);
}
