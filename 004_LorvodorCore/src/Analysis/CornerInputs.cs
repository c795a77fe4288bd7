using Lorvodor.Core.Storage;
using Lorvodor.Core.Tracks;

namespace Lorvodor.Core.Analysis;

/// <summary>What one lap did at a corner, in terms a driver can act on: the apex frame, where the brake went on (or,
/// with no brake, where the lift off the throttle began), the metres between the brake point and the apex (none for a
/// lift), the metres from the apex to putting the power down, and how slow it got in the corner.</summary>
public sealed record CornerLapInputs(int ApexIndex, int? BrakeIndex, bool Lift, int? FullThrottleIndex,
    double? BrakeMetersBefore, double? FullThrottleMetersAfter, float MinSpeedKmh);

/// <summary>The corner drill-down: for each reference corner and each lap, where the corner was on that lap (read from
/// the corner's fraction of the lap's own length), when the brake pedal first went on, or when the throttle was lifted
/// if it never did, when the power was put back down (full throttle, held, because a flickering one is not on), and
/// how slow the car was within <see cref="HalfM"/> metres either side of the apex.</summary>
public static class CornerInputs
{
    /// <summary>Half the corner, metres either side of the apex.</summary>
    public const double HalfM = 40;
    /// <summary>How far back along the lap to look for the brake; a real corner's entry zone is far less than this.</summary>
    public const double MaxSearchM = 500;
    /// <summary>Brake fraction above which the pedal counts as on.</summary>
    public const double BrakeOn = 0.01;
    /// <summary>Throttle fraction below which the driver counts as off the power.</summary>
    public const double LiftThrottle = 0.8;
    /// <summary>Consecutive frames below <see cref="LiftThrottle"/> to count as a lift when a gear change falls in the run.</summary>
    public const int LiftShiftFrames = 30;
    /// <summary>Consecutive frames below <see cref="LiftThrottle"/> to count as a lift without a gear change.</summary>
    public const int LiftFrames = 12;
    /// <summary>Throttle fraction at and above which the driver counts as putting the power down.</summary>
    public const double FullThrottle = 0.98;
    /// <summary>Consecutive frames of full throttle, brake off, needed before it counts as being put back down.</summary>
    public const int FullThrottleFrames = 6;

    /// <summary>The corner's position on this lap, where the braking or lift began, where the power went back down, and the minimum speed in the corner.
    /// <paramref name="fromIndex"/>, when it lies between the start of the search and the apex, cuts the search off
    /// from behind that index, so the next corner's reading cannot move backwards.</summary>
    public static CornerLapInputs For(IReadOnlyList<FrameRecord> frames, IReadOnlyList<TrackCorner> corners,
                                     int k, int? fromIndex)
    {
        // Corner positions are fractions of this lap's own distance span, so a lap of 4000 m puts
        // a corner at 0.25 at lapStart + 1000 m.
        double lapStart = frames[0].DistanceMeters;
        double lapLength = frames[^1].DistanceMeters - lapStart;
        double At(int i) => lapStart + corners[i].At!.Value * lapLength;

        int apex = SessionSkillAnalysis.IndexAtDistance(frames, At(k));
        double apexDist = frames[apex].DistanceMeters;
        double prev = k > 0 ? At(k - 1) : frames[0].DistanceMeters;
        double next = k + 1 < corners.Count ? At(k + 1) : frames[^1].DistanceMeters;
        // The entry search reaches back at most 90% of the way to the previous corner and never
        // past MaxSearchM, so one corner's braking is not read as the next's; a previous corner
        // 300 m back allows 270 m.
        double fromPrev = Math.Max(0, Math.Min(MaxSearchM, (apexDist - prev) * 0.9));
        double fromNext = Math.Max(0, Math.Min(MaxSearchM, (next - apexDist) * 0.9));
        int window = IndexAtOrAfterDistance(frames, apexDist - fromPrev);
        // The cut only applies strictly between the window start and the apex; outside that range
        // it is ignored rather than emptying the search.
        int first = fromIndex is { } cut && cut > window && cut < apex ? cut : window;
        int after = SessionSkillAnalysis.IndexAtDistance(frames, apexDist + fromNext);

        int? brake = null;
        for (int i = first; i <= apex; i++)
            if (frames[i].Brake > BrakeOn) { brake = i; break; }

        // No brake into the corner: where the driver lifted off the throttle instead. A gear change inside the
        // off-throttle run asks for a longer run before it counts as a lift.
        bool lift = false;
        if (brake is null)
        {
            int? liftStart = null;
            int run = 0;
            bool bridged = false;
            for (int i = first; i <= apex; i++)
            {
                if (frames[i].Throttle < LiftThrottle)
                {
                    // Each new off-throttle run forgets an earlier gear change, so only an upshift
                    // inside this run asks for the longer count.
                    if (run == 0) bridged = false;
                    run++;
                    // Only an upshift counts as a gear change here; a downshift keeps the shorter
                    // LiftFrames threshold.
                    if (i > 0 && frames[i].Gear > frames[i - 1].Gear) bridged = true;
                    // Equality rather than >= records the run once when it reaches the threshold;
                    // a later qualifying run overwrites it, so the last lift before the apex wins.
                    if (run == (bridged ? LiftShiftFrames : LiftFrames)) liftStart = i - run + 1;
                }
                else run = 0;
            }
            if (liftStart is { } start)
            {
                brake = start;
                lift = true;
            }
        }

        int? power = null;
        // The power search starts at the brake or lift point, or at the apex when neither was
        // found, and runs to the exit window end.
        for (int i = brake ?? apex, run = 0; i <= after; i++)
        {
            run = frames[i].Throttle >= FullThrottle && frames[i].Brake <= BrakeOn ? run + 1 : 0;
            // The reported index is the first frame of the held run, not the frame that completed
            // it.
            if (run >= FullThrottleFrames) { power = i - run + 1; break; }
        }

        // Seeding with the apex speed keeps a value even if the half-corner window holds no other
        // frames.
        float min = frames[apex].SpeedKmh;
        for (int i = IndexAtOrAfterDistance(frames, apexDist - HalfM), j = SessionSkillAnalysis.IndexAtDistance(frames, apexDist + HalfM); i <= j; i++)
            min = Math.Min(min, frames[i].SpeedKmh);
        return new CornerLapInputs(apex, brake, lift, power,
            brake is { } b && !lift ? apexDist - frames[b].DistanceMeters : null,
            power is { } p ? frames[p].DistanceMeters - apexDist : null,
            min);
    }

    /// <summary>The first frame at or past <paramref name="distance"/> — <see cref="SessionSkillAnalysis.IndexAtDistance"/> can land just behind it.</summary>
    private static int IndexAtOrAfterDistance(IReadOnlyList<FrameRecord> frames, double distance)
    {
        int i = SessionSkillAnalysis.IndexAtDistance(frames, distance);
        // Stepping one frame forward is skipped at the last frame so the index stays in range.
        return i < frames.Count - 1 && frames[i].DistanceMeters < distance ? i + 1 : i;
    }
}
