namespace Lorvodor.Core.Live;

/// <summary>
/// Trails the newest trace sample by a fixed lag, stretching or squeezing toward the target so the
/// cursor never stalls between ticks and never has to jump. Samples arrive at the 60 Hz frame rate
/// but not in lockstep with the monitor's vsync, so a cursor pinned to the newest sample would dance
/// either side of a true stillness about the half-pixel boundary. A lag long enough for that dance
/// never changes what is drawn under it.
/// </summary>
public sealed class TracePlayhead
{
    public const double LagSamples = 4;

    public static readonly double SamplesPerSecond = 60.0 / 1.001;
    private const double SnapSamples = 30.0;
    private const double CorrectionSamples = 15.0;
    private double? _position;

    public double Advance(long newest, double elapsedSeconds)
    {
        // The cursor aims four samples behind the newest, about 67 ms at 59.94 Hz.
        var target = newest - LagSamples;
        // The first call, or a target more than 30 samples away, puts the cursor right on it; a
        // negative target is held at zero.
        if (_position is not double position || Math.Abs(target - position) > SnapSamples)
            return (_position = Math.Max(0, target)).Value;
        var error = target - position;
        // A cursor 7.5 samples behind runs 1.5 times fast, one 7.5 ahead half speed; the bounds
        // keep it moving forward.
        var rate = SamplesPerSecond * Math.Clamp(1 + error / CorrectionSamples, 0.5, 1.5);
        // Never passes the newest sample; negative elapsed time does not move it back.
        return (_position = Math.Min(newest, position + rate * Math.Max(0, elapsedSeconds))).Value;
    }
}
