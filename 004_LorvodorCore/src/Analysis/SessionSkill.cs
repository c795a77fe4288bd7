namespace Lorvodor.Core.Analysis;

/// <summary>One distance-based segment of the lap (start→finish), with the best split of it.</summary>
/// <param name="Index">0-based order along the lap.</param>
/// <param name="Label">Segment label, or null when none is set.</param>
/// <param name="BestMs">Fastest split of this segment, or null when unknown.</param>
/// <param name="TypicalLossMs">Typical time lost on this segment, or null when unknown.</param>
public sealed record SkillSegment(
    int Index,
    string? Label,
    double From,
    double To,
    int? BestMs,
    int? TypicalLossMs);

/// <summary>One advice row: a lost part located on the track and what to do about it.</summary>
public sealed record SkillAdvice(
    int SegmentIndex,
    string Corner,
    string? CornerName,
    string Cause,
    int LossMs,
    double? Amount);

/// <summary>
/// Summary of one session's skill analysis, carrying its own Version number. The nullable counts,
/// rates and times have no value of their own when empty, so readers should check for null rather
/// than read it as zero. Segments, Laps and Advice are read-only lists.
/// </summary>
public sealed record SessionSkillReport(
    int Version,
    int LapsTimed,
    int LapsCounted,
    int? MedianLapMs,
    int? ConsistencyMs,
    double? ConsistencyPct,
    int? IdealLapMs,
    int? ExecutionGapMs,
    int? OffTrack,
    double? OffTrackPer10,
    int? Lockups,
    double? LockupsPer10,
    int? Wheelspins,
    double? WheelspinPer10,
    double? TcsPct,
    double? BrakeSpreadM,
    IReadOnlyList<SkillSegment> Segments,
    IReadOnlyList<SkillLapSegments> Laps,
    IReadOnlyList<SkillAdvice> Advice,
    string? SetupKey);
