using System.Collections.Generic;
using Lorvodor.Core.Storage;
namespace Lorvodor.Core.Analysis
{
    /// <summary>One row of the per-lap sector-time time-series: a counted-lap
    /// verdict per sector ("did you beat your best at the start/middle/end of the
    /// lap?"). <paramref name="SegmentMs"/> is indexed
    /// by sector (0..n-1, length = the report's <see cref="SessionSkillReport.Segments"/> count);
    /// a <c>null</c> entry is the "couldn't be determined" signal, kept
    /// visually-absent not treated as a breach.</summary>
    public sealed record SkillLapSegments(long LapId, int LapNumber, bool Counted, IReadOnlyList<int?> SegmentMs);
 
    /// <summary>One lap of captured frames plus enough to decide qualifying /
    /// counted-ness and the reference-line stretch — everything
    /// <see cref="SessionSkillAnalysis.Compute"/> needs, nothing the UI assembles.</summary>
    public sealed record SkillLapInput(
        long LapId, int LapNumber, int GameLapNumber, int LapTimeMs, int? OffTrackEvents,
        IReadOnlyList<FrameRecord> Frames);
}
