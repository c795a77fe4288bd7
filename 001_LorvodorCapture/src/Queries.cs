/*
 * Builds display-ready lap lists from sessions, either stored locally or held by the server, and
 * keeps a small SQLite store of which local sessions and laps the cloud already holds.
 * SessionSummary.Build takes sets of done and rejected lap ids, of the kind
 * UploadStateStore.GetDoneLaps returns, and gives each lap an upload mark; FromCloud marks every
 * lap Done. UploadStateStore opens a new connection for each call, so calls share no connection
 * state. Its constructor creates the two tables, so it must run before any other call.
 */
namespace Lorvodor.Capture;

using Lorvodor.Client;
using Lorvodor.Core.Storage;
using Microsoft.Data.Sqlite;

/// <summary>The lap list of a session, joined with the state of its upload.</summary>
public sealed record LapSummary(
    long LapId,
    int LapNumber,
    int LapTimeMs,
    bool IsBest,
    int DeltaToBestMs,
    LapUploadMark Upload);

/// <summary>One session, as its laps are presented.</summary>
public sealed record SessionSummary(
    long SessionId,
    bool IsLive,
    DateTimeOffset StartedAt,
    string Name,
    string TrackName,
    string CarName,
    IReadOnlyList<LapSummary> Laps,
    string? GameMode = null,
    string? TyreCompound = null)
{
    /// <summary>
    /// Null when no lap has a positive time; otherwise the single lap whose id or number was picked
    /// as best.
    /// </summary>
    public LapSummary? Best => Laps.FirstOrDefault(l => l.IsBest);

    /// <summary>A local session and the laps on disk.</summary>
    public static SessionSummary Build(
            SessionRecord session, IEnumerable<LapRecord> laps,
            IReadOnlySet<long> doneLapIds, IReadOnlySet<long> rejectedLapIds, bool linked, bool isLive, string trackName, string carName,
            string? gameMode, string? tyreCompound)
    {
        // Laps with a null, zero or negative time are dropped completely, so they are neither
        // listed nor considered for best; with no timed laps best stays 0 and the list is empty.
        var timed = laps.Where(l => l.LapTimeMs is > 0).ToList();
        var best = timed.Count > 0 ? timed.Min(l => l.LapTimeMs!.Value) : 0;
        // Ties go to the earliest lap: if laps 3 and 7 both take 90000 ms, lap 3 is the best.
        var bestId = timed.Where(l => l.LapTimeMs == best)
            .OrderBy(l => l.LapNumber).Select(l => (long?)l.Id).FirstOrDefault();

        // Newest lap first; a 92500 ms lap against a 90000 ms best gets a delta of 2500. Rejected
        // is checked before done because an unfiltered GetDoneLaps set also holds refused laps,
        // which would otherwise show as Done.
        List<LapSummary> summaries = timed.OrderByDescending(l => l.LapNumber).Select(
            l => new LapSummary(
                l.Id, l.LapNumber, l.LapTimeMs!.Value,
                l.Id == bestId, l.LapTimeMs!.Value - best,
                !linked ? LapUploadMark.NotLinked : rejectedLapIds.Contains(l.Id) ? LapUploadMark.Rejected
                    : doneLapIds.Contains(l.Id) ? LapUploadMark.Done : LapUploadMark.Pending)).ToList();

        // The setup form's choice wins over what was stored with the session.
        return new SessionSummary(session.Id, isLive, session.StartedAt, session.Name, trackName, carName, summaries,
            gameMode ?? session.GameMode, tyreCompound ?? session.TyreCompound);
    }

    /// <summary>A session as the server holds it, always already uploaded.</summary>
    public static SessionSummary FromCloud(CaptureLastSessionDto cloud)
    {
        // Same filter as Build, though here the time is not nullable.
        var timed = cloud.Laps.Where(l => l.LapTimeMs > 0).ToList();
        var best = timed.Count > 0 ? timed.Min(l => l.LapTimeMs) : 0;
        // Cloud laps carry no local id, so the best is matched by lap number, the lowest among
        // ties; Min over nullable ints gives null when nothing is timed.
        int? bestNumber = timed.Where(l => l.LapTimeMs == best).Select(l => (int?)l.LapNumber).Min();

        List<LapSummary> summaries = timed.OrderByDescending(l => l.LapNumber)
            .Select(l => new LapSummary(0, l.LapNumber, l.LapTimeMs,
                l.LapNumber == bestNumber, l.LapTimeMs - best, LapUploadMark.Done)).ToList();

        // Id 0 and not live because the session has no local row; game mode and tyre stay null.
        return new SessionSummary(0, false, cloud.StartedAt, cloud.Name, cloud.TrackName, cloud.CarName, summaries);
    }
}

/// <summary>
/// Remembers, locally, what the cloud already holds.
/// </summary>
public sealed class UploadStateStore
{
    private readonly string _connectionString;

    public UploadStateStore(string dbPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        using SqliteConnection connection = Open();
        using SqliteCommand cmd = connection.CreateCommand();
        // IF NOT EXISTS lets the constructor run on every start against an existing file.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS cloud_sessions (
                session_id INTEGER PRIMARY KEY,
                cloud_session_id INTEGER NOT NULL,
                closed_at TEXT NULL
            );
            CREATE TABLE IF NOT EXISTS cloud_laps (
                lap_id INTEGER PRIMARY KEY,
                cloud_lap_id INTEGER NULL,
                -- Why the server refused this lap (a 4xx other than 401). A refused lap is skipped
                -- instead of retried forever, which would block every lap queued after it.
                rejected_reason TEXT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand wal = connection.CreateCommand();
        // Each new connection asks for write-ahead logging so readers are not blocked by a writer.
        wal.CommandText = "PRAGMA journal_mode=WAL;";
        wal.ExecuteNonQuery();
        return connection;
    }

    public SessionState? GetSession(long sessionId)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT cloud_session_id, closed_at FROM cloud_sessions WHERE session_id = $id";
        cmd.Parameters.AddWithValue("$id", sessionId);
        using SqliteDataReader r = cmd.ExecuteReader();
        // No row means the session was never sent; a null closed_at becomes a null ClosedAt, and
        // otherwise the round-trip text from MarkSessionClosed is parsed back.
        return !r.Read()
            ? null
            : new SessionState(r.GetInt64(0), r.IsDBNull(1) ? null : DateTimeOffset.Parse(r.GetString(1)));
    }

    /// <summary>
    /// On an existing row only the cloud id is replaced, so a recorded closed_at survives.
    /// </summary>
    public void SaveSession(long sessionId, long cloudSessionId) =>
        Execute("INSERT INTO cloud_sessions (session_id, cloud_session_id) VALUES ($id, $cloud) " +
                "ON CONFLICT(session_id) DO UPDATE SET cloud_session_id = excluded.cloud_session_id",
            ("$id", sessionId), ("$cloud", cloudSessionId));

    /// <summary>
    /// Changes nothing unless SaveSession has already created the row for this session.
    /// </summary>
    public void MarkSessionClosed(long sessionId, DateTimeOffset at) =>
        Execute("UPDATE cloud_sessions SET closed_at = $at WHERE session_id = $id",
            ("$id", sessionId), ("$at", at.ToString("O")));

    /// <summary>
    /// The laps the uploader is done with, uploaded or refused; with <paramref name="rejectedOnly"/>,
    /// only the refused ones.
    /// </summary>
    public HashSet<long> GetDoneLaps(bool rejectedOnly = false)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        // Without the filter both uploaded and refused laps are returned.
        cmd.CommandText = "SELECT lap_id FROM cloud_laps" + (rejectedOnly ? " WHERE rejected_reason IS NOT NULL" : "");
        using SqliteDataReader r = cmd.ExecuteReader();
        HashSet<long> ids = [];
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// Replacing the row clears any earlier refusal reason for the lap.
    /// </summary>
    public void MarkLapUploaded(long lapId, long cloudLapId) =>
        Execute("INSERT OR REPLACE INTO cloud_laps (lap_id, cloud_lap_id, rejected_reason) VALUES ($id, $cloud, NULL)",
            ("$id", lapId), ("$cloud", cloudLapId));

    /// <summary>
    /// A refused lap keeps no cloud id.
    /// </summary>
    public void MarkLapRejected(long lapId, string reason) =>
        Execute("INSERT OR REPLACE INTO cloud_laps (lap_id, cloud_lap_id, rejected_reason) VALUES ($id, NULL, $reason)",
            ("$id", lapId), ("$reason", reason));

    /// <summary>The sessions marked as closed, earlier than <paramref name="before"/>.</summary>
    public List<long> GetSessionsClosedBefore(DateTimeOffset before)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        // Filtering happens after parsing, so times stored with different offsets compare as
        // instants rather than as text.
        cmd.CommandText = "SELECT session_id, closed_at FROM cloud_sessions WHERE closed_at IS NOT NULL";
        using SqliteDataReader r = cmd.ExecuteReader();
        List<long> ids = [];
        while (r.Read())
        {
            // Strictly earlier; a session closed exactly at before is kept.
            if (DateTimeOffset.Parse(r.GetString(1)) < before) ids.Add(r.GetInt64(0));
        }

        return ids;
    }

    /// <summary>Deletes the session and the given laps, in one transaction.</summary>
    public void Forget(long sessionId, IEnumerable<long> lapIds)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction tx = c.BeginTransaction();

        // Every command has to be enlisted in tx explicitly, or Microsoft.Data.Sqlite refuses to
        // run it while the transaction is open.
        using (SqliteCommand del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM cloud_sessions WHERE session_id = $id";
            del.Parameters.AddWithValue("$id", sessionId);
            del.ExecuteNonQuery();
        }

        using SqliteCommand delLaps = c.CreateCommand();
        delLaps.Transaction = tx;
        delLaps.CommandText = "DELETE FROM cloud_laps WHERE lap_id = $id";
        // One parameter is reused for each lap id; with no lap ids only the session row goes.
        SqliteParameter p = delLaps.Parameters.Add("$id", SqliteType.Integer);
        foreach (long lapId in lapIds)
        {
            p.Value = lapId;
            delLaps.ExecuteNonQuery();
        }

        // If anything throws before this, disposing the transaction rolls back both deletes.
        tx.Commit();
    }

    /// <summary>
    /// Each value's SQLite type is inferred from its runtime type by AddWithValue, so callers pass
    /// long or string.
    /// </summary>
    private void Execute(string sql, params (string name, object value)[] parameters)
    {
        using SqliteConnection c = Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value);
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>What the local store knows about a session it already sent up.</summary>
    public sealed record SessionState(long CloudSessionId, DateTimeOffset? ClosedAt);
}
