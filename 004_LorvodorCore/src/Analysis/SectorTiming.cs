namespace Lorvodor.Core.Analysis;

/// <summary>One sector split boundary: a line drawn across the track.</summary>
/// <param name="SplitAfterSector">The sector this gate splits after.</param>
/// <param name="Ax">World X of one end of the gate line.</param>
/// <param name="Az">World Z of one end of the gate line.</param>
/// <param name="Bx">World X of the other end of the gate line.</param>
/// <param name="Bz">World Z of the other end of the gate line.</param>
public readonly record struct SectorGate(int SplitAfterSector, double Ax, double Az, double Bx, double Bz);

/// <summary>Sector timing from a lap's own track line: each sector boundary's crossing time is read off where the
/// track line crosses that gate's line, a straight-line cross-product intersection test between the two frames the
/// crossing happened between, and the last sector ends at the reported lap time.</summary>
public static class SectorTiming
{
    /// <summary>The game's own tick length (~16.68 ms), used to convert a packet-tick offset onto the lap-time scale.</summary>
    public const double GameTickMs = 16.683333333333334;

    /// <summary>The largest amount by which the reported lap time may exceed the recorded line's own clock span for
    /// <see cref="TickT0Ms"/> to still split the difference; past it the recording is not trusted.</summary>
    public const double MaxTrustedLapEdgeGapMs = 60.0;

    /// <summary>The most a lap's first recorded track point may sit from the start/finish gate and still be the lap's
    /// start.</summary>
    public const double MaxLapStartDistanceFromLineM = 30.0;

    /// <summary>The time of the lap's first track point on the lap-time scale: half the difference between the reported
    /// lap time and the line's own clock span. Zero when there is no line or no lap time, or when that difference is
    /// more than 20 ms short or more than <see cref="MaxTrustedLapEdgeGapMs"/> long.</summary>
    public static double TickT0Ms(IReadOnlyList<LapTrackPoint> frames, int? lapTimeMs)
    {
        if (frames.Count == 0 || lapTimeMs is not { } lapTime) return 0.0;
        double observedSpanMs = (frames[^1].PacketId - frames[0].PacketId) * GameTickMs;
        double edgeGapMs = lapTime - observedSpanMs;
        // Written as negated comparisons so a NaN gap also returns zero.
        if (!(edgeGapMs >= -20.0) || !(edgeGapMs <= MaxTrustedLapEdgeGapMs)) return 0.0;
        // The unexplained gap is split evenly between the two ends of the lap; a 40 ms excess puts
        // the first point at 20 ms.
        return edgeGapMs / 2.0;
    }

    /// <summary>The lap-relative time at which the lap's line crossed this gate's line: the first segment between two
    /// consecutive frames that crosses the gate, pro-rated onto that segment's own time span and offset by
    /// <paramref name="t0Ms"/>. Null when the line never crosses this gate.</summary>
    public static double? FindGateCrossingMs(IReadOnlyList<LapTrackPoint> frames, SectorGate gate, double t0Ms)
    {
        for (int i = 0; i < frames.Count - 1; i++)
        {
            LapTrackPoint f0 = frames[i], f1 = frames[i + 1];
            double? intersectionT = SegmentIntersectionT(
                f0.X, f0.Z, f1.X, f1.Z,
                gate.Ax, gate.Az, gate.Bx, gate.Bz);
            if (intersectionT is not { } t) continue;
            // t is the fraction along this segment, so the crossing tick is interpolated between
            // the two samples' packet ids.
            double crossingTicks = f0.PacketId + t * (f1.PacketId - f0.PacketId);
            // Time is measured from the lap's first point, then shifted onto the lap-time scale by
            // t0Ms.
            return t0Ms + (crossingTicks - frames[0].PacketId) * GameTickMs;
        }
        return null;
    }

    /// <summary>A lap's sector times: the clock goes start → each gate in sector order → the reported lap time, so the
    /// last sector is the lap time minus the last gate's crossing. A sector whose start or end gate is never crossed is
    /// null. Empty when there are too few frames, no gates, or no lap time.</summary>
    public static IReadOnlyList<int?> ComputeSectorTimes(IReadOnlyList<LapTrackPoint> frames,
                                                        IReadOnlyList<SectorGate> gates, int? lapTimeMs)
    {
        if (frames.Count < 2 || gates.Count == 0 || lapTimeMs is not { } lapTime) return Array.Empty<int?>();
        double t0 = TickT0Ms(frames, lapTime);
        // Gates are sorted so the crossings come in sector order whatever order they were passed
        // in.
        var ordered = gates.OrderBy(g => g.SplitAfterSector).ToList();
        // The reported lap time is appended as the last edge, making one more time than there are
        // gates.
        var edges = ordered.Select(g => FindGateCrossingMs(frames, g, t0)).Append(lapTime).ToList();
        var times = new List<int?>(edges.Count);
        // The first sector starts at zero on the lap-time scale.
        double? previous = 0.0;
        foreach (double? edge in edges)
        {
            // Rounding half up to whole milliseconds: 12345.5 becomes 12346. A missing crossing
            // nulls both sectors that touch it.
            times.Add(edge is { } e && previous is { } p ? (int?)Math.Floor(e - p + 0.5) : null);
            // A null edge is carried forward, so the following sector is also null.
            previous = edge;
        }
        return times;
    }

    /// <summary>Whether the lap's first track point lies within <see cref="MaxLapStartDistanceFromLineM"/> of the
    /// start/finish gate line. False when there is no line at all.</summary>
    public static bool StartsAtLine(IReadOnlyList<LapTrackPoint> frames, SectorGate startFinish)
    {
        if (frames.Count == 0) return false;
        LapTrackPoint f0 = frames[0];
        double dx = startFinish.Bx - startFinish.Ax, dz = startFinish.Bz - startFinish.Az;
        double lengthSquared = dx * dx + dz * dz;
        // t is clamped so the nearest point stays on the gate segment itself; a zero-length gate
        // falls back to its A end.
        double t = lengthSquared > 0
            ? Math.Clamp(((f0.X - startFinish.Ax) * dx + (f0.Z - startFinish.Az) * dz) / lengthSquared, 0.0, 1.0)
            : 0.0;
        double px = f0.X - (startFinish.Ax + t * dx), pz = f0.Z - (startFinish.Az + t * dz);
        return Math.Sqrt(px * px + pz * pz) <= MaxLapStartDistanceFromLineM;
    }

    /// <summary>Standard line-segment intersection, parametrised in the first segment (p1→p2): returns the parameter
    /// t (0..1, so where along the FIRST line the crossing happened) for the point shared by both segments
    /// p1..p2 and p3..p4, or null when the lines are parallel (including collinear) or the intersection lands outside
    /// either segment.</summary>
    private static double? SegmentIntersectionT(double p1x, double p1z, double p2x, double p2z,
                                                double p3x, double p3z, double p4x, double p4z)
    {
        double d1x = p2x - p1x, d1z = p2z - p1z;
        double d2x = p4x - p3x, d2z = p4z - p3z;
        double denom = d1x * d2z - d1z * d2x;
        // The 1e-9 threshold treats near-parallel lines as parallel to avoid dividing by almost
        // zero.
        if (Math.Abs(denom) < 1e-9) return null; // parallel, or the two lines are collinear (no single crossing point)
        double ex = p3x - p1x, ez = p3z - p1z;
        double t = (ex * d2z - ez * d2x) / denom;
        // u is the fraction along the gate, used only to reject crossings beyond the gate's ends.
        double u = (ex * d1z - ez * d1x) / denom;
        if (t < 0 || t > 1 || u < 0 || u > 1) return null; // the shared point landed past one segment's own end
        return t;
    }
}
