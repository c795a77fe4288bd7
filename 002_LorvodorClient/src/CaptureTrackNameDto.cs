/*
 * Immutable record pairing an integer track id with a name.
 */
namespace Lorvodor.Client;

public sealed record CaptureTrackNameDto(int TrackId, string Name);
