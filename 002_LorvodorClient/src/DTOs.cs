namespace Lorvodor.Client;

/// <summary>
/// Response from PUT api/ingest/sessions/{id}/laps/{sequence}.
/// Created = false means the server recognized the lap by fingerprint and reclaimed it.
/// </summary>
public sealed record UploadLapResponse(
    long LapId,
    bool Created,
    int FrameCount
);

/// <summary>
/// Body for POST api/ingest/sessions/{id}/close. TrackId is optional and defaults to null.
/// </summary>
public sealed record CloseSessionRequest(
    DateTimeOffset EndedAt,
    int? TrackId = null
);

/// <summary>
/// Payload for POST api/ingest/catalog. Mirrors audit output shape.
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
