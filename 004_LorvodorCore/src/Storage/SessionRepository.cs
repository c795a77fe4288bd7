/*
 * Defines the plain data-carrier classes for stored racing telemetry: sessions, laps, per-frame
 * readings, users, per-track geometry (start-line fingerprints, boundaries, sector split and
 * start/finish gates, sector verification), usage counts and ranking candidates. Every class is
 * sealed and holds only auto-properties with public getters and setters, with no validation or
 * behaviour. Reference-typed properties that are not nullable start as an empty string or a shared
 * empty array, so a freshly constructed record never holds null there. Fields ending in Ms are
 * milliseconds; for example, 92345 is 1:32.345.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Lorvodor.Core.Storage;

/// <summary>
/// One recorded driving session. EndedAt, TrackId and the other nullable members may be absent,
/// while LapCount is a plain int that starts at zero.
/// </summary>
public sealed class SessionRecord
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int CarCode { get; set; }
    public int? TrackId { get; set; }
    public string? TrackName { get; set; }
    public string? CircuitName { get; set; }
    public long? UserId { get; set; }
    public string? GameMode { get; set; }
    public string? GameVersion { get; set; }
    public string? TyreCompound { get; set; }
    public string? Notes { get; set; }
    public int LapCount { get; set; }
    /// <summary>
    /// Nullable, unlike the non-null BestLapMs in RankingCandidateRecord, so a session can exist
    /// without a best lap time.
    /// </summary>
    public int? BestLapMs { get; set; }
}

public sealed class LapRecord
{
    /// <summary>
    /// LapRecord carries both its own Id and the SessionId that links it back to a SessionRecord.
    /// </summary>
    public long Id { get; set; }
    public long SessionId { get; set; }
    /// <summary>
    /// The session's own lap number; GameLapNumber is the game's counter it was renumbered from.
    /// </summary>
    public int LapNumber { get; set; }
    public int GameLapNumber { get; set; }
    /// <summary>
    /// Null when the game reported no valid time for the lap.
    /// </summary>
    public int? LapTimeMs { get; set; }
    public double LengthMeters { get; set; }
    /// <summary>
    /// Fuel level and capacity at the lap's start are nullable independently of each other.
    /// </summary>
    public float? FuelStartLevel { get; set; }
    public float? FuelStartCapacity { get; set; }
    /// <summary>
    /// Null until the off-track counts were computed for the lap.
    /// </summary>
    public int? OffTrackEvents { get; set; }
    /// <summary>
    /// Paired with OffTrackEvents and also nullable, so event and frame counts can each be left
    /// unset.
    /// </summary>
    public int? OffTrackFrames { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Defaults to the shared empty array, so code reading Tags can enumerate it without a null
    /// check unless null is assigned explicitly.
    /// </summary>
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
}

/// <summary>
/// One telemetry frame of a lap. ExtraJson holds the <see cref="FrameExtraData"/> readings as
/// camelCase JSON, or null when the frame has none.
/// </summary>
public sealed class FrameRecord
{
    /// <summary>
    /// Both LapId and SessionId are stored, so a frame can be matched to its session without going
    /// through the lap.
    /// </summary>
    public long LapId { get; set; }
    public long SessionId { get; set; }
    public int PacketId { get; set; }
    public long TimestampMs { get; set; }
    public double DistanceMeters { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    public float SpeedKmh { get; set; }
    public float Rpm { get; set; }
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public int Gear { get; set; }
    public float Clutch { get; set; }
    public float TyreTempFL { get; set; }
    public float TyreTempFR { get; set; }
    public float TyreTempRL { get; set; }
    public float TyreTempRR { get; set; }
    /// <summary>
    /// SteeringAngleDeg is the only nullable core reading; the other fixed channels always hold a
    /// number, zero by default.
    /// </summary>
    public float? SteeringAngleDeg { get; set; }
    public string? ExtraJson { get; set; }
}

/// <summary>
/// Holds a stored password hash and a role as free strings, both empty by default; nothing here
/// restricts Role to particular values.
/// </summary>
public sealed class UserRecord
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A user-captured circuit: the start-line points, the driving direction and the bounding box, in
/// the X/Z plane.
/// </summary>
public sealed class CustomTrackFingerprintRecord
{
    /// <summary>
    /// The start-line points and box are floats, while the gate records further down use doubles
    /// for their coordinates.
    /// </summary>
    public int TrackId { get; set; }
    public float P1X { get; set; }
    public float P1Z { get; set; }
    public float P2X { get; set; }
    public float P2Z { get; set; }
    /// <summary>
    /// A string, unlike the DirX/DirZ vector that TrackStartFinishRecord uses for its direction.
    /// </summary>
    public string Direction { get; set; } = "";
    public float MinX { get; set; }
    public float MinZ { get; set; }
    public float MaxX { get; set; }
    public float MaxZ { get; set; }
}

public sealed class TrackBoundaryRecord
{
    /// <summary>
    /// Side is a free string naming which edge the Points trace; each point is an (X, Z) pair in
    /// the same plane as the fingerprint.
    /// </summary>
    public int TrackId { get; set; }
    public string Side { get; set; } = "";
    public IReadOnlyList<(float X, float Z)> Points { get; set; } = Array.Empty<(float, float)>();
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// All four source fields are nullable, so a boundary can be stored without the lap or session
    /// it came from.
    /// </summary>
    public long? SourceLapId { get; set; }
    public int? SourceLapNumber { get; set; }
    public string? SourceSessionName { get; set; }
    public long? SourceSessionId { get; set; }
}

public sealed class TrackSummaryRecord
{
    /// <summary>
    /// Summary flags and a count for one track; a track with no sector splits reports
    /// SectorSplitCount as 0.
    /// </summary>
    public int TrackId { get; set; }
    public string? Name { get; set; }
    public string? CircuitName { get; set; }
    public bool HasOuterBoundary { get; set; }
    public bool HasInnerBoundary { get; set; }
    public int SectorSplitCount { get; set; }
}

public sealed class CarUsageRecord
{
    /// <summary>
    /// One row of a per-car count: the car code and how many sessions used it.
    /// </summary>
    public int CarCode { get; set; }
    public int SessionCount { get; set; }
}

public sealed class TrackSectorSplitRecord
{
    public int TrackId { get; set; }
    /// <summary>
    /// Each split is a gate from point A to point B, tagged with the number of the sector it
    /// follows.
    /// </summary>
    public int SplitAfterSector { get; set; }
    public double GateAx { get; set; }
    public double GateAz { get; set; }
    public double GateBx { get; set; }
    public double GateBz { get; set; }
}

public sealed class TrackStartFinishRecord
{
    public int TrackId { get; set; }
    public double GateAx { get; set; }
    public double GateAz { get; set; }
    public double GateBx { get; set; }
    public double GateBz { get; set; }
    /// <summary>
    /// DirX and DirZ give the direction of travel through the start/finish gate as a vector in the
    /// X/Z plane.
    /// </summary>
    public double DirX { get; set; }
    public double DirZ { get; set; }
}

public sealed class TrackSectorVerificationRecord
{
    public int TrackId { get; set; }
    public long LapId { get; set; }
    /// <summary>
    /// Sector times for one lap on one track, in milliseconds; the list is empty by default.
    /// </summary>
    public IReadOnlyList<int> SectorTimesMs { get; set; } = Array.Empty<int>();
}

public sealed class FrameExtraData
{
    /// <summary>
    /// Every reading is nullable, so a frame keeps null for any value it did not report instead of
    /// a misleading zero.
    /// </summary>
    public float? WorldVelocityX { get; set; }
    public float? WorldVelocityY { get; set; }
    public float? WorldVelocityZ { get; set; }
    public float? RotationX { get; set; }
    public float? RotationY { get; set; }
    public float? RotationZ { get; set; }
    public float? OrientationRelativeToNorth { get; set; }
    public float? AngularVelocityX { get; set; }
    public float? AngularVelocityY { get; set; }
    public float? AngularVelocityZ { get; set; }
    public float? BodyHeight { get; set; }
    public float? TurboBoost { get; set; }
    public float? OilPressure { get; set; }
    public float? WaterTemp { get; set; }
    public float? OilTemp { get; set; }
    public int? BestLapTimeMs { get; set; }
    public int? LastLapTimeMs { get; set; }
    public int? DayTimeProgressionMs { get; set; }
    public short? RaceStartPosition { get; set; }
    public short? PreRaceNumCars { get; set; }
    public short? MinAlertRpm { get; set; }
    public short? MaxAlertRpm { get; set; }
    public short? CalculatedMaxSpeed { get; set; }
    public int? Flags { get; set; }
    public int? SuggestedGear { get; set; }
    public float? RoadPlaneX { get; set; }
    public float? RoadPlaneY { get; set; }
    public float? RoadPlaneZ { get; set; }
    public float? RoadPlaneDistance { get; set; }
    public float? WheelRevsFL { get; set; }
    public float? WheelRevsFR { get; set; }
    public float? WheelRevsRL { get; set; }
    public float? WheelRevsRR { get; set; }
    public float? TyreRadiusFL { get; set; }
    public float? TyreRadiusFR { get; set; }
    public float? TyreRadiusRL { get; set; }
    public float? TyreRadiusRR { get; set; }
    public float? SuspensionHeightFL { get; set; }
    public float? SuspensionHeightFR { get; set; }
    public float? SuspensionHeightRL { get; set; }
    public float? SuspensionHeightRR { get; set; }
    public float? ClutchEngagement { get; set; }
    public float? RpmAfterClutch { get; set; }
    public float? TransmissionTopSpeed { get; set; }
    /// <summary>
    /// GearRatios and TorqueVectors are nullable lists, so "not reported" stays distinct from an
    /// empty list.
    /// </summary>
    public IReadOnlyList<float>? GearRatios { get; set; }
    public float? WheelRotationRad { get; set; }
    public float? SteeringAngularVelocityRadPerSec { get; set; }
    public float? Sway { get; set; }
    public float? Heave { get; set; }
    public float? Surge { get; set; }
    public float? ThrottleFiltered { get; set; }
    public float? BrakeFiltered { get; set; }
    public IReadOnlyList<float>? TorqueVectors { get; set; }
    public float? EnergyRecovery { get; set; }
    public string? SurfaceType { get; set; }
    public int? CurrentLapTimeMsRaw { get; set; }
    public float? SteeringAngleFrontLeftDeg { get; set; }
    public float? SteeringAngleFrontRightDeg { get; set; }
    public float? WheelBaseMeters { get; set; }
    public string? CarCategory { get; set; }
}

public sealed class RankingCandidateRecord
{
    /// <summary>
    /// One user's best lap, with the start time of the session it came from, as a candidate for a
    /// ranking.
    /// </summary>
    public long UserId { get; set; }
    public string Username { get; set; } = "";
    public int BestLapMs { get; set; }
    public DateTimeOffset StartedAt { get; set; }
}
