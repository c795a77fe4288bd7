/*
 * Holds one candidate track id with its IoU match score.
 */
namespace Lorvodor.Core.TrackDetection;

public readonly record struct TrackMatch(int TrackId, double IoU);
