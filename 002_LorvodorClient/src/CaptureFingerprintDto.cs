/*
 * Immutable record holding a track id, two X/Z points, a direction string and min/max X/Z bounds.
 */
namespace Lorvodor.Client;

public sealed record CaptureFingerprintDto(
    int TrackId,
    float P1X,
    float P1Z,
    float P2X,
    float P2Z,
    string Direction,
    float MinX,
    float MinZ,
    float MaxX,
    float MaxZ);
