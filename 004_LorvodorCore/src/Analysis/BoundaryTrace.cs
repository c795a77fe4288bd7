using System;
using System.Collections.Generic;

namespace Lorvodor.Core.Analysis;

//  Circuit-boundary push-out: take the inner (or outer) edge trace as the
//  source line, then push each point along its smoothed normal by the given
//  distance, away from the track.
public static class BoundaryTrace
{
    //  Fallback car width in metres when no measured width is at hand.
    public const float DefaultCarWidthMeters = 1.9f;

    /// <summary>
    /// The tangent at point i spans up to 8 points on each side, clamped at the ends, so the normal
    /// follows the local curve instead of jitter between neighbours.
    /// </summary>
    const int SmoothWindow = 8;
    //  Fraction of the other edge's points searched around the matching
    //  position when looking for the nearest point across the track.
    const double SearchWindow = 0.1;

    public static List<(float x, float y)> PushOut(
        IReadOnlyList<(float x, float y)> trace, float meters, bool outer,
        IReadOnlyList<(float x, float y)>? otherSide = null)
    {
        int n = trace.Count;
        var result = new List<(float x, float y)>(n);
        // Fewer than two points or a non-positive distance returns a copy of the input unchanged.
        if (n < 2 || meters <= 0) { result.AddRange(trace); return result; }
        //  Winding sign from the shoelace sum.
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            var (ax, ay) = trace[i];
            var (bx, by) = trace[(i + 1) % n];
            sum += (double)ax * by - (double)bx * ay;
        }
        // The trace is treated as a closed loop, so the last point pairs with the first. A zero
        // area counts as positive winding.
        float sign = sum >= 0 ? 1f : -1f;
        float side = outer ? -sign : sign;
        //  With the other edge given, the side is taken per point from where
        //  that edge lies across the SMOOTHED direction.
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - SmoothWindow), hi = Math.Min(n - 1, i + SmoothWindow);
            float tx = trace[hi].x - trace[lo].x, ty = trace[hi].y - trace[lo].y;
            float len = MathF.Sqrt(tx * tx + ty * ty);
            // Points whose window span is nearly zero, such as a stationary stretch, are kept in
            // place because no normal can be formed.
            if (len < 0.0001f) { result.Add(trace[i]); continue; }
            float nx = -ty / len, ny = tx / len;
            float s = side;
            if (otherSide is { Count: > 1 } other)
            {
                var nearest = NearestAcross(other, (double)i / n, trace[i]);
                if (nearest is { } nb)
                {
                    float across = (trace[i].x - nb.x) * nx + (trace[i].y - nb.y) * ny;
                    // Within 0.5 units of the other edge the winding-based side is kept, because
                    // the sign of such a small offset is unreliable.
                    if (MathF.Abs(across) > 0.5f) s = across > 0 ? 1f : -1f;
                }
            }
            result.Add((trace[i].x + s * nx * meters, trace[i].y + s * ny * meters));
        }
        return result;
    }

    static (float x, float y)? NearestAcross(IReadOnlyList<(float x, float y)> other, double fraction, (float x, float y) p)
    {
        int n = other.Count;
        // The search assumes both edges run in the same direction at similar sampling, so index
        // fraction i/n lines up with the same stretch of track.
        int center = (int)Math.Round(fraction * n);
        int radius = Math.Max(1, (int)(SearchWindow * n));
        (float x, float y)? best = null;
        float bestDist = float.MaxValue;
        for (int k = -radius; k <= radius; k++)
        {
            // The double modulo wraps negative indices around the closed loop.
            var q = other[((center + k) % n + n) % n];
            float d = (q.x - p.x) * (q.x - p.x) + (q.y - p.y) * (q.y - p.y);
            if (d < bestDist) { bestDist = d; best = q; }
        }
        return best;
    }
}
