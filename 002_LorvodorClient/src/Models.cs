/*
 * Declares immutable positional records that carry a device-link start request and per-track
 * catalog data, compared by value through compiler-generated equality.
 */
namespace Lorvodor.Client;

public sealed record LinkStartRequest(string DeviceName);

/// <summary>
/// Record equality compares the Points list by reference, not by its contents, so two boundaries
/// with equal points can still differ.
/// </summary>
public sealed record CatalogBoundary(int TrackId, string Side, IReadOnlyList<float[]> Points, long? SourceLapId);

public sealed record CatalogSectorSplits(int TrackId, IReadOnlyList<CatalogGate> Gates);

public sealed record CatalogGate(int SplitAfterSector, double Ax, double Az, double Bx, double Bz);

public sealed record CatalogStartFinish(int TrackId, double Ax, double Az, double Bx, double Bz, double DirX, double DirZ);

public sealed record CatalogSectorReference(int TrackId, long LapId);

public sealed record CatalogVerification(int TrackId, long LapId, IReadOnlyList<int> SectorTimesMs);
