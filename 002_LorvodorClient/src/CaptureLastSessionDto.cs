/*
 * Record of a session's name, start time, car, track and laps; record equality compares Laps by
 * reference, not contents.
 */
namespace Lorvodor.Client;

public sealed record CaptureLastSessionDto(
    string Name,
    DateTimeOffset StartedAt,
    string CarName,
    string TrackName,
    IReadOnlyList<CaptureLapDto> Laps);
