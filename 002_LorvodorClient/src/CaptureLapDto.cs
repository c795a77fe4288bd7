/*
 * Value-equal record pairing a lap number with an integer lap time.
 */
namespace Lorvodor.Client;

public sealed record CaptureLapDto(int LapNumber, int LapTimeMs);
