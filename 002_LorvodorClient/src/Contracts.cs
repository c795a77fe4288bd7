namespace Lorvodor.Client;

/// <summary>DTO espejo del POST de apertura de sesión.</summary>
public sealed record CreateSessionRequest(
    string ClientKey,
    string Name,
    DateTimeOffset StartedAt,
    int CarCode,
    int? TrackId = null,
    string? GameMode = null,
    string? GameVersion = null,
    string? Notes = null,
    string? TyreCompound = null);

/// <summary>La sesión y las vueltas ya subidas.</summary>
public sealed record CreateSessionResponse(
    long SessionId, bool Created, IReadOnlyList<UploadedLap> UploadedLaps);

/// <summary>
/// Sequence matches the sequence used in the upload URL, letting a reopened session skip laps
/// already sent.
/// </summary>
public sealed record UploadedLap(int Sequence, long LapId);

/// <summary>Cuerpo de texto de la multipart; el archivo se cuelga aparte.</summary>
public sealed record UploadLapMeta(
    int GameLapNumber,
    int LapTimeMs,
    double LengthMeters,
    int? SessionLapNumber = null,
    float? FuelStartLevel = null,
    float? FuelStartCapacity = null,
    string? Notes = null,
    IReadOnlyList<string>? Tags = null);
