using Lorvodor.Core.Storage;

namespace Lorvodor.Core.Analysis;

/// <summary>
/// Summary of off-track excursions over a lap. Pure data, so it can be unit-tested
/// without a database or a recording.
///
/// The surface type is a four-character string, one character per wheel. A frame counts
/// as all-wheels-off-track when every wheel reads 'G' or 'S'.
/// </summary>
public readonly record struct OffTrackSummary(int Events, int Frames)
{
    /// <summary>Did the driver stay on track for the whole lap?</summary>
    public bool IsValid => Events == 0;
}

public static class TrackLimits
{
    /// <summary>
    /// A null surface string or one whose length isn't 4 reads as on track. So a frame with missing
    /// data never counts, and it also ends a running excursion.
    /// </summary>
    public static bool IsAllWheelsOffTrack(string? surfaceType)
    {
        if (surfaceType is null || surfaceType.Length != 4) return false;
        // Only 'G' and 'S' count as off. Any other character on even one wheel keeps the frame on
        // track.
        foreach (var c in surfaceType)
            if (c is not ('G' or 'S')) return false;
        return true;
    }

    /// <summary>
    /// The incremental form of <see cref="Summarize"/>: feed the tyre-surface type frame by
    /// frame and read the running count — for the *live* lap (the widget/server showing the
    /// event count while you're still driving) without re-scanning the whole lap each frame.
    /// </summary>
    public sealed class Accumulator
    {
        /// <summary>
        /// This starts false, so a lap that begins off track counts one event on its first frame.
        /// </summary>
        private bool _wasOff;

        public int Events { get; private set; }
        public int Frames { get; private set; }

        public void Add(string? surfaceType)
        {
            var off = IsAllWheelsOffTrack(surfaceType);
            if (off)
            {
                // Frames counts every off-track frame. Events counts only the runs, so off, off,
                // on, off gives Frames 3 and Events 2.
                Frames++;
                if (!_wasOff) Events++;   // an event starts at each on-to-off transition
            }
            // This is set on every frame, on or off, so a single on-track frame splits two runs
            // into two events.
            _wasOff = off;
        }

        public OffTrackSummary ToSummary() => new(Events, Frames);
    }

    /// <summary>Over per-frame tyre-surface types in order: each maximal off-track run is
    /// one event.</summary>
    public static OffTrackSummary Summarize(IEnumerable<string?> surfaceTypesInOrder)
    {
        // This goes through the same Accumulator as the live lap, so the stored and live counts
        // can't drift apart.
        var acc = new Accumulator();
        foreach (var s in surfaceTypesInOrder) acc.Add(s);
        return acc.ToSummary();
    }
}
