namespace Lorvodor.Capture;

/// <summary>
/// The telemetry-upload status-marker states shown on screen.
/// </summary>
public enum UploadState
{
    /// <summary>Connected with no unsent telemetry — everything is safe on the server.</summary>
    UpToDate,

    /// <summary>Actively pushing telemetry to the server right now (work queued, link up).</summary>
    Uploading,

    /// <summary>Link down with queued work — it is sent when the link is back.</summary>
    Offline,

    /// <summary>This device isn't linked to a server.</summary>
    Unlinked,
}
