using Lorvodor.Core.Storage;

namespace Lorvodor.Core.Analysis;

/// <summary>
/// One lockup (braking) or wheelspin (power) stretch of a lap.
/// </summary>
public sealed record SlipEvent(
    bool Lockup, int Start, int End, int Peak, string Wheel, double PeakSlip);

/// <summary>
/// Lockup and wheelspin detection from raw packet data.
///
/// Each wheel has its angular velocity and its tyre radius in the telemetry,
/// so the wheel's surface speed is rev/s × radius, compared with the car's
/// speed. That ratio is taken relative to the wheel's median over the lap,
/// minus 1: negative under braking means the wheel turns slower than the car
/// moves (a lock); positive under throttle means it's turning faster than the
/// car goes (wheelspin). Lockups count only under brake, wheelspin only under
/// throttle.
/// </summary>
public static class WheelSlip
{
    /// <summary>Slower than this — parked, crawling out of a garage —
    /// and slip is meaningless.</summary>
    public const double MinSpeedMs = 8.0;

    /// <summary>Slip beyond this (stopped while moving) is a lockup.</summary>
    public const double LockupSlip = -0.30;

    /// <summary>Slip beyond this (spinning above the car's speed) is wheelspin.</summary>
    public const double WheelspinSlip = 0.25;

    /// <summary>At least 50 ms above threshold — filters single-frame blips.</summary>
    public const int MinFrames = 3;

    /// <summary>A gap of up to this many frames between events is merged into
    /// one (the signal flickers at band edges).</summary>
    public const int MergeGapFrames = 15;

    private static readonly string[] Wheels = { "FL", "FR", "RL", "RR" };

    /// <summary>
    /// Lockups and wheelspins of a lap, in frame order. Null when the lap doesn't
    /// carry enough wheel/tyre data.
    /// </summary>
    public static IReadOnlyList<SlipEvent>? Events(
        IReadOnlyList<FrameRecord> frames, IReadOnlyList<FrameExtraData?> extras)
    {
        // Per-wheel lap median of the surface/car speed ratio: the baseline slip is measured against.
        var medians = new double[4];
        // Each wheel needs at least 100 frames with data at or above MinSpeedMs. If any one wheel
        // falls short, the whole lap returns null rather than a partial result.
        for (var w = 0; w < 4; w++)
        {
            var vals = new List<double>();
            for (var i = 0; i < frames.Count; i++)
                if (SlipAt(i, w) is { } s) vals.Add(s);
            if (vals.Count < 100) return null;   // thin/no data (aged lap): no slip shading
            vals.Sort();
            // With an even count this takes the upper of the two middle values. A wheel that always
            // reads a bit fast or slow is normalised to 0.
            medians[w] = vals[vals.Count / 2];
        }

        var events = new List<SlipEvent>();
        // Null means no slip, true means lockup and false means wheelspin. A change of kind
        // restarts the run.
        bool? current = null;
        int start = 0, runLen = 0;
        var slip = new double[4];
        for (var i = 0; i < frames.Count; i++)
        {
            bool? flag = null;
            double best = 0;
            string wheel = "";
            var valid = true;   // every wheel has data this frame
            // A frame is judged only if all four wheels have data. Otherwise flag stays null and
            // the current run is broken.
            for (var w = 0; w < 4 && valid; w++)
            {
                // Example: median 1.05 and a ratio of 0.70 this frame give 0.70 / 1.05 - 1 ≈
                // -0.33, which is below LockupSlip.
                if (SlipAt(i, w) is { } s) slip[w] = s / medians[w] - 1;
                else valid = false;
            }
            if (valid)
            {
                var min = 0; var max = 0;
                for (var w = 1; w < 4; w++)
                {
                    if (slip[w] < slip[min]) min = w;
                    if (slip[w] > slip[max]) max = w;
                }
                // Lockup is tested first. With brake over 0.05 and throttle over 0.2 both applied,
                // a qualifying lock wins over spin on the same frame.
                if (frames[i].Brake > 0.05 && slip[min] < LockupSlip)
                    (flag, best, wheel) = (true, slip[min], Wheels[min]);
                else if (frames[i].Throttle > 0.2 && slip[max] > WheelspinSlip)
                    (flag, best, wheel) = (false, slip[max], Wheels[max]);
            }

            if (flag != current)
            {
                current = flag;
                start = i;
                // The first flagged frame counts as 1. A null run stays at 0 so it never reaches
                // MinFrames.
                runLen = flag is null ? 0 : 1;
            }
            else if (flag is not null)
            {
                runLen++;
            }

            // The event appears only on the run's third frame. On every later frame the merge
            // branch below stretches End to the current frame.
            if (flag is null || runLen < MinFrames) continue;
            var last = events.Count > 0 ? events[^1] : null;
            bool sameKind = last is not null && last.Lockup == flag;
            // Within one run, start sits before last.End, so the difference is negative and always
            // merges. Between runs of the same kind, a gap of up to 15 frames (start minus
            // previous End) joins them.
            if (sameKind && start - last!.End <= MergeGapFrames)
            {
                // Wheel and PeakSlip move only when this frame's slip is larger in magnitude, so
                // Peak marks the worst frame of the merged event.
                events[^1] = last.PeakSlip switch
                {
                    var old when Math.Abs(best) > Math.Abs(old) =>
                        last with { End = i, Peak = i, Wheel = wheel, PeakSlip = best },
                    _ => last with { End = i },
                };
            }
            else
            {
                events.Add(new SlipEvent(
                    flag.Value, start, i, i, wheel, best));
            }
        }
        return events;

        double? SlipAt(int i, int w)
        {
            var extra = extras[i];
            // The speed is converted from km/h to m/s so it is in the same unit as rev × radius.
            // MinSpeedMs 8.0 is 28.8 km/h.
            var speed = frames[i].SpeedKmh / 3.6;
            var (rev, radius) = w switch
            {
                0 => (extra?.WheelRevsFL, extra?.TyreRadiusFL),
                1 => (extra?.WheelRevsFR, extra?.TyreRadiusFR),
                2 => (extra?.WheelRevsRL, extra?.TyreRadiusRL),
                _ => (extra?.WheelRevsRR, extra?.TyreRadiusRR),
            };
            // Below MinSpeedMs slip is meaningless.
            if (rev is null || radius is null || speed < MinSpeedMs) return null;
            // Angular velocity is negative backwards; wheel speed is its magnitude.
            return Math.Abs(rev.Value) * radius.Value / speed;
        }
    }
}
