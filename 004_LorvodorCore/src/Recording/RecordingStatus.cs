namespace Lorvodor.Core.Recording;

/// <summary>A point-in-time snapshot of the recorder's state, safe to expose to the UI.</summary>
public sealed class RecordingStatus
{
    /// <summary>
    /// Every property is init-only, so a snapshot can't change after GetStatus builds it.
    /// </summary>
    public bool IsRecording { get; init; }

    /// <summary>
    /// Null until the background writer has stored the created session's id, even though recording
    /// has started.
    /// </summary>
    public long? SessionId { get; init; }

    public string? SessionName { get; init; }

    /// <summary>
    /// Below 1 this is the raw game counter (-1 before any packet); from 1 upward it is the
    /// renumbered session lap.
    /// </summary>
    public int CurrentLapNumber { get; init; }

    public int FramesRecorded { get; init; }

    public int LapsRecorded { get; init; }

    public int? DetectedTrackId { get; init; }

    public int LapTransitions { get; init; }

    public int? BestMatchTrackId { get; init; }

    /// <summary>
    /// Overlap score of the best candidate from the last matching attempt; stays set even when no
    /// track was pinned.
    /// </summary>
    public double? BestMatchIoU { get; init; }

    /// <summary>
    /// Null whenever recording is stopped, even if a previous session had an owner.
    /// </summary>
    public long? OwnerUserId { get; init; }
}
