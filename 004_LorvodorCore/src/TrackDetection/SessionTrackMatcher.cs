using Lorvodor.Core.Telemetry;

namespace Lorvodor.Core.TrackDetection;

/// <summary>
/// Session-level layer over TrackDetector.
///
/// Takes the laps that have more than one point, builds a bounding box from all of their
/// trackX/trackZ points, then for each pair of consecutive laps runs FindMatches on the
/// previous lap's last point and the next lap's first point. The first pair that yields a
/// single match with IoU above 0.96 decides the track. Returns null when there are fewer
/// than two usable laps or no pair gives such a match.
/// </summary>
public static class SessionTrackMatcher
{
    public static int? Match(TrackDetector detector, IReadOnlyList<LapPath> laps)
    {
        var candidates = laps.Where(l => l.Points.Count > 1).ToList();
        if (candidates.Count < 2)
        {
            return null;
        }

        // Session bounding box from all laps' trackX/trackZ.
        var minX = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxZ = double.MinValue;
        foreach (var p in candidates.SelectMany(l => l.Points))
        {
            minX = Math.Min(minX, p.X);
            minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X);
            maxZ = Math.Max(maxZ, p.Z);
        }

        var overall = ((float)minX, (float)minZ, (float)maxX, (float)maxZ);

        for (var i = 1; i < candidates.Count; i++)
        {
            var prev = candidates[i - 1];
            var next = candidates[i];
            // Only laps numbered back to back form a pair, so a gap in lap numbers never joins the
            // end of one lap to the start of an unrelated one.
            if (next.GameLapNumber != prev.GameLapNumber + 1)
            {
                continue;
            }

            // The end of one lap and the start of the next bracket the start/finish crossing.
            var prevEnd = prev.Points[^1];
            var nextStart = next.Points[0];
            var matches = detector.FindMatches(
                new Vector3((float)prevEnd.X, 0f, (float)prevEnd.Z),
                new Vector3((float)nextStart.X, 0f, (float)nextStart.Z),
                overall,
                3,
                0.02);

            // Zero or several matches count as ambiguous. The IoU must be strictly greater than
            // 0.96, so exactly 0.96 fails.
            if (matches.Count != 1 || matches[0].IoU <= TrackDetector.ConfidentMatchIoU)
            {
                continue;
            }

            return matches[0].TrackId;
        }

        return null;
    }
}
