using System.Text.Json.Serialization;

namespace Lorvodor.Client;

/// <summary>
/// Response from POST /api/laps.
/// Created = false means the server recognized the lap by fingerprint and reclaimed it.
/// </summary>
public sealed record UploadLapResponse(
    long LapId,
    bool Created,
    int FrameCount
);

/// <summary>
/// Body for POST /api/sessions/{id}/close. TrackId is optional and defaults to null.
/// </summary>
public sealed record CloseSessionRequest(
    DateTimeOffset EndedAt,
    int? TrackId = null
);

/// <summary>
/// Payload for POST /api/admin/catalog/import. Mirrors audit output shape.
/// Each list element corresponds to a subcommand in Lorvodor.Catalog import —
/// CLI may call this endpoint once per file to keep request sizes modest, or
/// once with the full bundle for first-time bootstrap.
/// </summary>
public sealed record CatalogImport(
    IReadOnlyList<CatalogTrackName>? TrackNames,
    IReadOnlyList<CatalogFingerprint>? CustomFingerprints,
    IReadOnlyList<CatalogBoundary>? Boundaries,
    IReadOnlyList<CatalogSectorSplits>? SectorSplits,
    IReadOnlyList<CatalogStartFinish>? StartFinishes,
    IReadOnlyList<CatalogSectorReference>? SectorReferences,
    IReadOnlyList<CatalogVerification>? Verifications
);

public sealed record CatalogTrackName(int TrackId, string Name, string CircuitName);

/// <summary>
/// P1/P2 are a point pair and MinX..MaxZ a bounding box, both in the X/Z plane; the Y axis is never
/// carried.
/// </summary>
public sealed record CatalogFingerprint(
    int TrackId,
    float P1X, float P1Z, float P2X, float P2Z,
    string Direction,
    float MinX, float MinZ, float MaxX, float MaxZ
);

/// <summary>
/// SectorTotalS1M and SectorTotalS2M are kept per direction, so one track can have a boundary
/// record for each Direction value.
/// </summary>
public sealed record CatalogBoundary(
    int TrackId, string Direction,
    float P1X, float P1Z, float P2X, float P2Z,
    float SectorTotalS1M, float SectorTotalS2M
);

public sealed record CatalogSectorSplits(int TrackId, float S1M, float S2M);

/// <summary>
/// Two track ids and two points per record, so one record carries the start points for sectors one
/// and two, each belonging to its own track.
/// </summary>
public sealed record CatalogStartFinish(
    int S1StartTrackId, int S2StartTrackId,
    float S1StartX, float S1StartZ,
    float S2StartX, float S2StartZ
);

public sealed record CatalogSectorReference(
    int TrackId, string S1EnterCtrl, string S1ExitCtrl,
    string S2EnterCtrl, string S2ExitCtrl,
    string SourceBasis
);

/// <summary>
/// Nullable times leave a split unrecorded instead of reporting it as zero milliseconds.
/// </summary>
public sealed record CatalogVerification(
    int TrackId,
    string BestSurface, string BestWetSeverity,
    string BestSaf, string BestMagicKind,
    string EngineBuild,
    long? BestTimeMs,
    long? BestS1Ms, long? BestS2Ms, long? BestS3Ms,
    bool UsedForThreshold, bool ExcludedFromLock,
    string? Notes
);
