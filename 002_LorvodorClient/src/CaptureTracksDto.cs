/*
 * Immutable record pairing two read-only lists: fingerprints and track names.
 */
namespace Lorvodor.Client;

public sealed record CaptureTracksDto(
    IReadOnlyList<CaptureFingerprintDto> Fingerprints,
    IReadOnlyList<CaptureTrackNameDto> Names
);
