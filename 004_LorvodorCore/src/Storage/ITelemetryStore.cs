using Lorvodor.Core.Analysis;

namespace Lorvodor.Core.Storage;

/// <summary>
/// Storage contract for sessions, laps, tracks and fingerprints. Track ids are int and session and
/// lap ids are long throughout.
/// </summary>
public interface ITelemetryStore
{
    /// <summary>
    /// The userId is nullable, so callers can ask without naming a user.
    /// </summary>
    List<SessionRecord> GetSessions(long? userId);
    /// <summary>
    /// This returns null when there is no owner to report.
    /// </summary>
    long? GetSessionOwnerId(long sessionId);
    int? GetSessionTrackId(long sessionId);
    int? GetSessionCarCode(long sessionId);
    void RenameSession(long sessionId, string name);
    void SetSessionGameMode(long sessionId, string gameMode);
    /// <summary>Game version, back-filled onto the session.</summary>
    void SetSessionGameVersion(long sessionId, string gameVersion);
    /// <summary>GT7's tyre compound code, frozen from the first run frame.</summary>
    void SetSessionTyreCompound(long sessionId, string tyreCompound);
    void SetSessionNotes(long sessionId, string notes);
    /// <summary>
    /// This re-points a session at another track id.
    /// </summary>
    void UpdateSessionTrack(long sessionId, int trackId);
    void DeleteSession(long sessionId);
    bool UserHasSessionOnTrack(long userId, int trackId);
    /// <summary>
    /// Unlike the Get…Track… lookups, this return type isn't nullable.
    /// </summary>
    LapRecord GetLap(long lapId);
    List<LapRecord> GetLaps(long sessionId);
    /// <summary>
    /// Notes may be null, but tags is a list that is always passed in.
    /// </summary>
    void SetLapNotes(long lapId, string? notes, IReadOnlyList<string> tags);
    List<FrameRecord> GetFrames(long lapId);
    /// <summary>The lap's frames as an A2PF blob.</summary>
    byte[] GetLapFramesA2pf(long lapId);
    /// <summary>For every lap of a session, its track points in frame order.</summary>
    Dictionary<long, List<LapTrackPoint>> GetSessionLapTrackPoints(long sessionId);
    /// <summary>Consistency + per-corner pace over a session's laps; null when there is
    /// nothing to score.</summary>
    SessionSkillReport? GetSessionSkill(long sessionId);
    /// <summary>
    /// Candidate laps for the ranking on one track + car.
    /// </summary>
    List<RankingCandidateRecord> GetRankingCandidates(int trackId, int carCode);
    /// <summary>Live track name: the user's name if set, else the game's ("Tsukuba"), else null.</summary>
    string? GetTrackName(int trackId);
    /// <summary>Sets the user's name for the track; null or whitespace clears it.</summary>
    void SetTrackName(int trackId, string? name);
    /// <summary>Sets the course name for this track, separate from the display name.
    /// Null/whitespace clears it.</summary>
    void SetTrackCircuit(int trackId, string? circuitName);
    /// <summary>Per-track summaries.</summary>
    List<TrackSummaryRecord> GetTrackSummaries();
    /// <summary>Session count and total duration per car code, sorted most used first.</summary>
    List<CarUsageRecord> GetCarUsage();
    /// <summary>Saves one side's boundary points for the track, recorded from a lap.</summary>
    void SaveTrackBoundary(int trackId, string side, IReadOnlyList<(float x, float z)> points, long sourceLapId);
    /// <summary>
    /// The boundary side is a free string, so readers must use the same side names that
    /// SaveTrackBoundary was given.
    /// </summary>
    List<TrackBoundaryRecord> GetTrackBoundaries(int trackId);
    /// <summary>Replaces the track's sector splits.</summary>
    void SaveTrackSectorSplits(int trackId,
        IReadOnlyList<(int SplitAfterSector, double GateAx, double GateAz, double GateBx, double GateBz)> splits);
    /// <summary>
    /// These are the splits stored by SaveTrackSectorSplits, which replaces them as a set.
    /// </summary>
    List<TrackSectorSplitRecord> GetTrackSectorSplits(int trackId);
    /// <summary>
    /// The sector reference is one lap per track, and GetTrackSectorReferenceLap returns null when
    /// it is unset.
    /// </summary>
    void SaveTrackSectorReferenceLap(int trackId, long lapId);
    long? GetTrackSectorReferenceLap(int trackId);
    /// <summary>Stores the per-sector times of a lap.</summary>
    void SaveTrackSectorVerification(int trackId, long lapId, IReadOnlyList<int> sectorTimesMs);
    /// <summary>
    /// There can be several verifications per track, one per lap, and each is deleted by the pair
    /// of track and lap.
    /// </summary>
    List<TrackSectorVerificationRecord> GetTrackSectorVerifications(int trackId);
    void DeleteTrackSectorVerification(int trackId, long lapId);
    /// <summary>Saves the start/finish gate and the driving direction.</summary>
    void SaveTrackStartFinish(int trackId,
        double gateAx, double gateAz, double gateBx, double gateBz,
        double dirX, double dirZ);
    /// <summary>
    /// This is null when no gate has been saved for the track.
    /// </summary>
    TrackStartFinishRecord? GetTrackStartFinish(int trackId);

    /// <summary>Every saved custom track fingerprint.</summary>
    List<CustomTrackFingerprintRecord> GetCustomTrackFingerprints();
    /// <summary>Creates a custom track fingerprint.</summary>
    int CreateCustomTrackFingerprint(float p1x, float p1z, float p2x, float p2z,
        string direction, float minX, float minZ, float maxX, float maxZ,
        long sourceSessionId, int? trackId = null);
}
