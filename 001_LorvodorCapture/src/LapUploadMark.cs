namespace Lorvodor.Capture;

/// <summary>
/// Per-session telemetry-upload marker. It is kept separate from the run status.
/// </summary>
public enum LapUploadMark
{
    /// <summary>Default — telemetry upload has not started yet.</summary>
    NotLinked = 0,

    /// <summary>Queued for upload.</summary>
    Pending = 1,

    /// <summary>Terminal success — telemetry is durably on the server.</summary>
    Done = 2,

    /// <summary>Terminal failure — the server refused the lap, and it is not retried.</summary>
    Rejected = 3,
}
