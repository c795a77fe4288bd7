using Lorvodor.Core.Analysis;

namespace Lorvodor.Core.TrackDetection;

/// <summary>
/// One completed lap's ordered trackX/trackZ centerline.
/// </summary>
public sealed record LapPath(
    int GameLapNumber,
    IReadOnlyList<LapTrackPoint> Points);
