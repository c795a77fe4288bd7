/*
 * Keeps racing telemetry in one SQLite file: sessions, timed laps with their per-packet frames,
 * per-track data (names, boundaries, sector gates, start/finish line, custom circuit
 * fingerprints), users and key/value settings. The constructor runs Initialize before any other
 * method can run. Initialize creates the schema, adds columns that older files lack, purges
 * untimed laps and gate-less splits, and backfills session lap numbers. Each public method opens
 * its own connection through Open, so the connection string is the only state the instance holds.
 * Writes that touch several rows (a lap with its frames, a track's split set, lap numbering, user
 * registration) each run in one transaction. Other writes are single statements, many of them
 * upserts. Some reads build on other reads or pass this store to analysis classes.
 */
using Lorvodor.Core.Analysis;
using Lorvodor.Core.Recording;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;

namespace Lorvodor.Core.Storage;

/// <summary>The SQLite-backed <see cref="ITelemetryStore"/>.</summary>
public sealed class TelemetryDatabase : ITelemetryStore
{
    /// <summary>
    /// Built once in the constructor and shared by every call. No connection is kept open between
    /// calls; Open creates a new one each time from this string.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>First trackId of the user-captured custom circuits.</summary>
    public const int CustomTrackIdBase = 1000000;

    /// <summary>
    /// All schema creation and migration happens here, before the object is handed out. If the file
    /// cannot be opened or a migration statement fails, the exception comes out of the constructor.
    /// </summary>
    public TelemetryDatabase(string dbPath)
    {
        // The builder turns the path into a well-formed "Data Source=..." string, so the path
        // needs no manual quoting.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        Initialize();
    }

    /// <summary>
    /// Every operation goes through here. The caller owns the returned open connection and disposes
    /// it with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // SQLite enforces foreign keys only on connections that switch them on. Without
        // foreign_keys=ON on each new connection, the ON DELETE CASCADE clauses would do nothing:
        // deleting a session would leave its laps and frames behind, and deleting an untimed lap
        // would leave its frames. WAL mode lets readers keep reading while a write transaction is
        // open.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Idempotent: every statement is either CREATE/DROP ... IF EXISTS, a column check, or a
    /// delete/backfill that finds nothing left to do on the second run. It is therefore safe on
    /// both a fresh file and an existing one.
    /// </summary>
    private void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS never changes a table that already exists. Columns added
        // after a table first shipped therefore appear in the EnsureColumn calls below, not here,
        // and a fresh database gets them from those calls too.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS sessions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT NULL,
    car_code INTEGER NOT NULL,
    track_id INTEGER NULL
);

CREATE TABLE IF NOT EXISTS laps (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
    lap_number INTEGER NOT NULL,
    lap_time_ms INTEGER NULL,
    length_meters REAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS frames (
    lap_id INTEGER NOT NULL REFERENCES laps(id) ON DELETE CASCADE,
    session_id INTEGER NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
    packet_id INTEGER NOT NULL,
    timestamp_ms INTEGER NOT NULL,
    distance_m REAL NOT NULL,
    pos_x REAL NOT NULL,
    pos_y REAL NOT NULL,
    pos_z REAL NOT NULL,
    speed_kmh REAL NOT NULL,
    rpm REAL NOT NULL,
    throttle REAL NOT NULL,
    brake REAL NOT NULL,
    gear INTEGER NOT NULL,
    clutch REAL NOT NULL,
    tyre_temp_fl REAL NOT NULL,
    tyre_temp_fr REAL NOT NULL,
    tyre_temp_rl REAL NOT NULL,
    tyre_temp_rr REAL NOT NULL,
    steering_angle_deg REAL NULL
);

-- (lap_id, packet_id) serves GetFrames' WHERE + ORDER BY straight from the index, and
-- replaces the older lap_id-only index (created first, so frames are never unindexed).
-- session_id indexes are what ON DELETE CASCADE from sessions uses to find child rows -
-- without them deleting a session scans the whole frames table. On an existing large
-- database the first startup after this builds them once, which can take a while.
CREATE INDEX IF NOT EXISTS idx_frames_lap_packet ON frames(lap_id, packet_id);
DROP INDEX IF EXISTS idx_frames_lap;
CREATE INDEX IF NOT EXISTS idx_frames_session ON frames(session_id);
CREATE INDEX IF NOT EXISTS idx_laps_session ON laps(session_id);

CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS track_names (
    track_id INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS track_boundaries (
    track_id INTEGER NOT NULL,
    side TEXT NOT NULL CHECK(side IN ('outer', 'inner')),
    created_at TEXT NOT NULL,
    points_json TEXT NOT NULL,
    PRIMARY KEY (track_id, side)
);

CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    username TEXT NOT NULL COLLATE NOCASE UNIQUE,
    password_hash TEXT NOT NULL,
    role TEXT NOT NULL DEFAULT 'user' CHECK(role IN ('admin', 'user')),
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS track_sector_splits (
    track_id INTEGER NOT NULL,
    split_after_sector INTEGER NOT NULL,
    distance_m REAL NOT NULL,
    PRIMARY KEY (track_id, split_after_sector)
);

CREATE TABLE IF NOT EXISTS track_sector_reference (
    track_id INTEGER PRIMARY KEY,
    lap_id INTEGER NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS track_sector_verifications (
    track_id INTEGER NOT NULL,
    lap_id INTEGER NOT NULL,
    sector_times_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    PRIMARY KEY (track_id, lap_id)
);

CREATE TABLE IF NOT EXISTS track_start_finish (
    track_id INTEGER PRIMARY KEY,
    gate_ax REAL NOT NULL,
    gate_az REAL NOT NULL,
    gate_bx REAL NOT NULL,
    gate_bz REAL NOT NULL,
    dir_x REAL NOT NULL,
    dir_z REAL NOT NULL
);

CREATE TABLE IF NOT EXISTS custom_track_fingerprints (
    track_id INTEGER PRIMARY KEY,
    p1x REAL NOT NULL,
    p1z REAL NOT NULL,
    p2x REAL NOT NULL,
    p2z REAL NOT NULL,
    direction TEXT NOT NULL,
    min_x REAL NOT NULL,
    min_z REAL NOT NULL,
    max_x REAL NOT NULL,
    max_z REAL NOT NULL,
    source_session_id INTEGER NULL,
    created_at TEXT NOT NULL
);
""";
        // The whole script runs as one multi-statement command. The index on (lap_id, packet_id)
        // is created before the old lap_id-only index is dropped.
        cmd.ExecuteNonQuery();
        // Each EnsureColumn adds the column only if the table lacks it. Existing rows get NULL in
        // the new column, which is why every added column is nullable.
        EnsureColumn(conn, "sessions", "track_id", "INTEGER NULL");
        EnsureColumn(conn, "frames", "steering_angle_deg", "REAL NULL");
        EnsureColumn(conn, "sessions", "user_id", "INTEGER NULL");
        EnsureColumn(conn, "laps", "fuel_start_level", "REAL NULL");
        EnsureColumn(conn, "laps", "fuel_start_capacity", "REAL NULL");
        EnsureColumn(conn, "laps", "notes", "TEXT NULL");
        EnsureColumn(conn, "laps", "tags", "TEXT NULL");
        EnsureColumn(conn, "sessions", "notes", "TEXT NULL");
        // off_track_* are NULL until computed (backfilled at startup for old laps).
        EnsureColumn(conn, "laps", "off_track_events", "INTEGER NULL");
        // SaveCompletedLap fills these when given an OffTrackSummary; otherwise they stay NULL
        // until BackfillLapOffTrack computes them.
        EnsureColumn(conn, "laps", "off_track_frames", "INTEGER NULL");
        EnsureColumn(conn, "frames", "extra_json", "TEXT NULL");
        EnsureColumn(conn, "track_boundaries", "source_lap_id", "INTEGER NULL");
        EnsureColumn(conn, "track_sector_splits", "gate_ax", "REAL NULL");
        EnsureColumn(conn, "track_sector_splits", "gate_az", "REAL NULL");
        EnsureColumn(conn, "track_sector_splits", "gate_bx", "REAL NULL");
        EnsureColumn(conn, "track_sector_splits", "gate_bz", "REAL NULL");
        // The session configuration - game mode, game version and tyre compound.
        EnsureColumn(conn, "sessions", "game_mode", "TEXT NULL");
        // Written at creation (game_mode, tyre_compound) or later through the SetSession* methods.
        // Older rows keep NULL, which GetSessions maps to null.
        EnsureColumn(conn, "sessions", "game_version", "TEXT NULL");
        EnsureColumn(conn, "sessions", "tyre_compound", "TEXT NULL");
        EnsureColumn(conn, "track_names", "circuit_name", "TEXT NULL");
        // Holds the lap number within the session, as opposed to the game's own lap_number.
        // BackfillSessionLapNumbers below depends on this column existing.
        EnsureColumn(conn, "laps", "session_lap_number", "INTEGER NULL");
        // Laps without a recorded time are not timed laps.
        using (var purge = conn.CreateCommand())
        {
            // With foreign keys on, deleting a lap cascades to its frames. These laps are removed
            // before the backfill, so they never receive a session lap number.
            purge.CommandText = "DELETE FROM laps WHERE lap_time_ms IS NULL";
            purge.ExecuteNonQuery();
        }
        // Split rows without gates are unusable; remove them. The save path always writes gates.
        using (var cleanup = conn.CreateCommand())
        {
            // This must run after the gate columns have been ensured, or the WHERE clause would
            // name a column that does not yet exist on an old database.
            cleanup.CommandText =
                "DELETE FROM track_sector_splits WHERE gate_ax IS NULL";
            cleanup.ExecuteNonQuery();
        }
        // Backfill every session that has at least one lap missing its session lap number.
        // Sessions whose laps all already carry one are left alone.
        BackfillSessionLapNumbers(conn);
    }

    /// <summary>
    /// Gives every lap without one its own session-local number. Laps are numbered in the order they
    /// were recorded. Laps that already carry a number keep it and seed the numbering of the laps
    /// that follow them.
    /// </summary>
    private static void BackfillSessionLapNumbers(SqliteConnection conn)
    {
        // One entry per lap: Stored is the session_lap_number already in the row, or null if it
        // still needs one.
        var laps = new List<(long Id, long SessionId, int GameLap, int? Stored)>();
        using (var query = conn.CreateCommand())
        {
            // Only sessions that have at least one lap still missing its number.
            query.CommandText =
                """
                SELECT id, session_id, lap_number, session_lap_number FROM laps
                WHERE session_id IN (SELECT session_id FROM laps WHERE session_lap_number IS NULL)
                ORDER BY session_id, id
                """;
            using var reader = query.ExecuteReader();
            while (reader.Read())
                laps.Add((reader.GetInt64(0), reader.GetInt64(1), reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetInt32(3)));
        }
        // Nothing to number: return without opening a write transaction.
        if (laps.Count == 0) return;

        // All updates commit together, so a failure part-way leaves no session half numbered.
        using var tx = conn.BeginTransaction();
        using var update = conn.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE laps SET session_lap_number = $number WHERE id = $id";
        // One prepared command is reused for each lap; only the two parameter values change
        // between executions.
        var number = update.Parameters.Add("$number", SqliteType.Integer);
        var id = update.Parameters.Add("$id", SqliteType.Integer);

        long? currentSession = null;
        (int GameLap, int Number)? previous = null;
        foreach (var lap in laps)
        {
            // The input is grouped by session, so a change of session id means a new session has
            // started, and numbering starts over with no previous lap.
            if (lap.SessionId != currentSession) { currentSession = lap.SessionId; previous = null; }
            // A stored number is kept as is. Otherwise LapNumbering.SessionLapNumber derives one
            // from the previous lap's (game lap, session number) pair and this lap's game lap. For
            // example, if a session holds a lap stored as 3 followed by an unnumbered lap, the
            // first keeps 3 and the second is numbered from (its game lap, 3).
            var sessionLap = lap.Stored ?? LapNumbering.SessionLapNumber(previous, lap.GameLap);
            if (lap.Stored is null)
            {
                number.Value = sessionLap;
                id.Value = lap.Id;
                update.ExecuteNonQuery();
            }
            // Both kept and newly assigned numbers become the seed for the next lap in the same
            // session.
            previous = (lap.GameLap, sessionLap);
        }
        tx.Commit();
    }

    /// <summary>Adds a column that was not in the original schema, if it is missing
    /// (existing older databases). SQLite has no ADD COLUMN IF NOT EXISTS.</summary>
    private static void EnsureColumn(SqliteConnection conn, string table, string column, string typeDef)
    {
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column";
        check.Parameters.AddWithValue("$table", table);
        check.Parameters.AddWithValue("$column", column);
        // COUNT(*) always returns one row, so the scalar is never null, and SQLite integers come
        // back as long.
        if ((long)check.ExecuteScalar()! > 0) return;

        using var alter = conn.CreateCommand();
        // Table and column names cannot be bound as parameters in DDL, so they are spliced into
        // the text. Every call in this class passes literal names.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the new session's id. ended_at and track_id start as NULL; EndSession and
    /// UpdateSessionTrack fill them later.
    /// </summary>
    public long CreateSession(string name, int carCode, DateTimeOffset startedAt, long userId,
        string? gameMode = null, string? tyreCompound = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO sessions (name, started_at, car_code, user_id, game_mode, tyre_compound)
VALUES ($name, $startedAt, $carCode, $userId, $gameMode, $tyreCompound);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$name", name);
        // The round-trip "O" format stores the full offset. GetSessions parses it back with
        // DateTimeOffset.Parse and sorts on this text.
        cmd.Parameters.AddWithValue("$startedAt", startedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$carCode", carCode);
        cmd.Parameters.AddWithValue("$userId", userId);
        // A C# null must be sent as DBNull.Value to store SQL NULL. The cast to object lets the ??
        // operator mix a string with DBNull.
        cmd.Parameters.AddWithValue("$gameMode", gameMode ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$tyreCompound", tyreCompound ?? (object)DBNull.Value);
        return (long)cmd.ExecuteScalar()!;
    }

    public void EndSession(long sessionId, DateTimeOffset endedAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An unknown id matches no row, so the update does nothing and no error is raised. The
        // other single-row setters below behave the same way.
        cmd.CommandText = "UPDATE sessions SET ended_at = $endedAt WHERE id = $id";
        cmd.Parameters.AddWithValue("$endedAt", endedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void SetSessionNotes(long sessionId, string? notes)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET notes = $notes WHERE id = $id";
        cmd.Parameters.AddWithValue("$notes", notes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Notes and tags are written together, so one call replaces both.
    /// </summary>
    public void SetLapNotes(long lapId, string? notes, IReadOnlyList<string> tags)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE laps SET notes = $notes, tags = $tags WHERE id = $id";
        cmd.Parameters.AddWithValue("$notes", notes ?? (object)DBNull.Value);
        // Tags are stored as a JSON array, such as ["wet","setup B"]. An empty list is stored as
        // NULL, and GetLaps turns NULL back into an empty list, so the two forms read back the
        // same.
        cmd.Parameters.AddWithValue("$tags", tags.Count > 0 ? JsonSerializer.Serialize(tags) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", lapId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Usernames by id.</summary>
    public Dictionary<long, string> GetUsernames()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, username FROM users";

        using var reader = cmd.ExecuteReader();
        var usernames = new Dictionary<long, string>();
        while (reader.Read()) usernames[reader.GetInt64(0)] = reader.GetString(1);

        return usernames;
    }

    public void RenameSession(long sessionId, string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET name = $name WHERE id = $id";
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void SetSessionGameMode(long sessionId, string? gameMode)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET game_mode = $gameMode WHERE id = $id";
        cmd.Parameters.AddWithValue("$gameMode", gameMode ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void SetSessionGameVersion(long sessionId, string? gameVersion)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET game_version = $gameVersion WHERE id = $id";
        cmd.Parameters.AddWithValue("$gameVersion", gameVersion ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void SetSessionTyreCompound(long sessionId, string? tyreCompound)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET tyre_compound = $tyreCompound WHERE id = $id";
        cmd.Parameters.AddWithValue("$tyreCompound", tyreCompound ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the sessions row is deleted here. The cascades on laps.session_id and frames.session_id
    /// remove the session's laps and frames, which relies on Open having turned foreign keys on.
    /// The session_id indexes let SQLite find those child rows. Boundary, reference and
    /// verification rows that name one of its laps are not foreign keys and remain.
    /// </summary>
    public void DeleteSession(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM sessions WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores one finished lap and all its frames, and returns the new lap id. sessionLapNumber
    /// comes from the caller; the backfill in Initialize only numbers rows that lack one.
    /// </summary>
    public long SaveCompletedLap(
        long sessionId,
        int gameLapNumber,
        int sessionLapNumber,
        int lapTimeMs,
        double lengthMeters,
        float fuelStartLevel,
        float fuelStartCapacity,
        IReadOnlyList<FrameRecord> frames,
        // Omitted, the off-track columns stay NULL.
        OffTrackSummary? offTrack = null)
    {
        using var conn = Open();
        // The lap row and every frame insert share this transaction. If any insert throws, the
        // transaction is disposed without Commit and rolls back, so no lap is left with only part
        // of its frames.
        using var tx = conn.BeginTransaction();

        long lapId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO laps (session_id, lap_number, session_lap_number, lap_time_ms, length_meters, fuel_start_level, fuel_start_capacity,
                  off_track_events, off_track_frames)
VALUES ($sessionId, $lapNumber, $sessionLapNumber, $lapTimeMs, $length, $fuelLevel, $fuelCapacity, $offEvents, $offFrames);
SELECT last_insert_rowid();
""";
            cmd.Parameters.AddWithValue("$sessionId", sessionId);
            cmd.Parameters.AddWithValue("$lapNumber", gameLapNumber);
            cmd.Parameters.AddWithValue("$sessionLapNumber", sessionLapNumber);
            cmd.Parameters.AddWithValue("$lapTimeMs", lapTimeMs);
            cmd.Parameters.AddWithValue("$length", lengthMeters);
            cmd.Parameters.AddWithValue("$fuelLevel", fuelStartLevel);
            cmd.Parameters.AddWithValue("$fuelCapacity", fuelStartCapacity);
            // A missing summary means "not computed", not "off-track-free" - keep that distinction in SQL.
            cmd.Parameters.AddWithValue("$offEvents", offTrack?.Events ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$offFrames", offTrack?.Frames ?? (object)DBNull.Value);
            // last_insert_rowid() in the same command gives the id that the frames must reference.
            lapId = (long)cmd.ExecuteScalar()!;
        }

        // Writes the new ids into the caller's FrameRecord objects. The loop below reads them from
        // there, and the caller's list carries the ids afterwards.
        foreach (var f in frames) { f.LapId = lapId; f.SessionId = sessionId; }

        using var insertCmd = conn.CreateCommand();
        insertCmd.Transaction = tx;
        insertCmd.CommandText = """
INSERT INTO frames (lap_id, session_id, packet_id, timestamp_ms, distance_m, pos_x, pos_y, pos_z,
                     speed_kmh, rpm, throttle, brake, gear, clutch,
                     tyre_temp_fl, tyre_temp_fr, tyre_temp_rl, tyre_temp_rr, steering_angle_deg, extra_json)
VALUES ($lapId, $sessionId, $packetId, $timestampMs, $distance, $posX, $posY, $posZ,
        $speed, $rpm, $throttle, $brake, $gear, $clutch,
        $tFl, $tFr, $tRl, $tRr, $steer, $extra)
""";
        // Parameters are declared once with explicit SQLite types, and only their values change
        // per frame. This avoids rebuilding twenty parameters for each frame.
        var lapIdP = insertCmd.Parameters.Add("$lapId", SqliteType.Integer);
        var sessionIdP = insertCmd.Parameters.Add("$sessionId", SqliteType.Integer);
        var packetIdP = insertCmd.Parameters.Add("$packetId", SqliteType.Integer);
        var timestampP = insertCmd.Parameters.Add("$timestampMs", SqliteType.Integer);
        var distanceP = insertCmd.Parameters.Add("$distance", SqliteType.Real);
        var posXP = insertCmd.Parameters.Add("$posX", SqliteType.Real);
        var posYP = insertCmd.Parameters.Add("$posY", SqliteType.Real);
        var posZP = insertCmd.Parameters.Add("$posZ", SqliteType.Real);
        var speedP = insertCmd.Parameters.Add("$speed", SqliteType.Real);
        var rpmP = insertCmd.Parameters.Add("$rpm", SqliteType.Real);
        var throttleP = insertCmd.Parameters.Add("$throttle", SqliteType.Real);
        var brakeP = insertCmd.Parameters.Add("$brake", SqliteType.Real);
        var gearP = insertCmd.Parameters.Add("$gear", SqliteType.Integer);
        var clutchP = insertCmd.Parameters.Add("$clutch", SqliteType.Real);
        var tFlP = insertCmd.Parameters.Add("$tFl", SqliteType.Real);
        var tFrP = insertCmd.Parameters.Add("$tFr", SqliteType.Real);
        var tRlP = insertCmd.Parameters.Add("$tRl", SqliteType.Real);
        var tRrP = insertCmd.Parameters.Add("$tRr", SqliteType.Real);
        var steerP = insertCmd.Parameters.Add("$steer", SqliteType.Real);
        var extraP = insertCmd.Parameters.Add("$extra", SqliteType.Text);

        foreach (var f in frames)
        {
            lapIdP.Value = f.LapId;
            sessionIdP.Value = f.SessionId;
            packetIdP.Value = f.PacketId;
            timestampP.Value = f.TimestampMs;
            distanceP.Value = f.DistanceMeters;
            posXP.Value = f.PosX;
            posYP.Value = f.PosY;
            posZP.Value = f.PosZ;
            speedP.Value = f.SpeedKmh;
            rpmP.Value = f.Rpm;
            throttleP.Value = f.Throttle;
            brakeP.Value = f.Brake;
            gearP.Value = f.Gear;
            clutchP.Value = f.Clutch;
            tFlP.Value = f.TyreTempFL;
            tFrP.Value = f.TyreTempFR;
            tRlP.Value = f.TyreTempRL;
            tRrP.Value = f.TyreTempRR;
            // Steering angle and extra JSON are the only nullable frame columns; the other values
            // are written as given.
            steerP.Value = f.SteeringAngleDeg ?? (object)DBNull.Value;
            extraP.Value = f.ExtraJson ?? (object)DBNull.Value;
            insertCmd.ExecuteNonQuery();
        }

        tx.Commit();
        return lapId;
    }

    /// <summary>
    /// With a userId, only that user's sessions are listed; with null, every session is. Both are
    /// ordered newest first by the stored started_at text.
    /// </summary>
    public List<SessionRecord> GetSessions(long? userId = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT s.id, s.name, s.started_at, s.ended_at, s.car_code, s.track_id, tn.name, s.user_id, s.game_mode, tn.circuit_name, s.game_version,
       s.notes,
       (SELECT COUNT(*) FROM laps l WHERE l.session_id = s.id),
       (SELECT MIN(l.lap_time_ms) FROM laps l
        WHERE l.session_id = s.id AND l.lap_time_ms > 0 AND COALESCE(l.off_track_events, 0) = 0
          AND l.length_meters >= 0.97 * (SELECT MAX(l2.length_meters) FROM laps l2 WHERE l2.session_id = s.id)),
       s.tyre_compound
FROM sessions s
LEFT JOIN track_names tn ON tn.track_id = s.track_id
""" +
            (userId.HasValue ? " WHERE s.user_id = $userId" : "") +
            "\nORDER BY s.started_at DESC";

        if (userId.HasValue) cmd.Parameters.AddWithValue("$userId", userId.Value);

        using var reader = cmd.ExecuteReader();
        var result = new List<SessionRecord>();
        while (reader.Read())
        {
            // Column order in the reader matches the SELECT list, including the two subqueries at
            // positions 12 and 13. Columns from LEFT JOINs or nullable columns are checked with
            // IsDBNull first.
            result.Add(new SessionRecord
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                StartedAt = DateTimeOffset.Parse(reader.GetString(2)),
                EndedAt = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3)),
                CarCode = reader.GetInt32(4),
                TrackId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                TrackName = reader.IsDBNull(6) ? null : reader.GetString(6),
                UserId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                GameMode = reader.IsDBNull(8) ? null : reader.GetString(8),
                CircuitName = reader.IsDBNull(9) ? null : reader.GetString(9),
                GameVersion = reader.IsDBNull(10) ? null : reader.GetString(10),
                Notes = reader.IsDBNull(11) ? null : reader.GetString(11),
                LapCount = reader.GetInt32(12),
                BestLapMs = reader.IsDBNull(13) ? null : reader.GetInt32(13),
                TyreCompound = reader.IsDBNull(14) ? null : reader.GetString(14)
            });
        }
        return result;
    }

    /// <summary>
    /// Associates a session with a track. Sessions with a track id appear in GetTrackSummaries even
    /// when the track has no name row.
    /// </summary>
    public void UpdateSessionTrack(long sessionId, int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE sessions SET track_id = $trackId WHERE id = $id";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    public List<CustomTrackFingerprintRecord> GetCustomTrackFingerprints()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT track_id, p1x, p1z, p2x, p2z, direction, min_x, min_z, max_x, max_z
FROM custom_track_fingerprints
""";

        using var reader = cmd.ExecuteReader();
        var records = new List<CustomTrackFingerprintRecord>();
        while (reader.Read())
        {
            // Coordinates are stored as SQLite REAL, which always reads back as double, and are
            // narrowed to float to match the record.
            records.Add(new CustomTrackFingerprintRecord
            {
                TrackId = reader.GetInt32(0),
                P1X = (float)reader.GetDouble(1),
                P1Z = (float)reader.GetDouble(2),
                P2X = (float)reader.GetDouble(3),
                P2Z = (float)reader.GetDouble(4),
                Direction = reader.GetString(5),
                MinX = (float)reader.GetDouble(6),
                MinZ = (float)reader.GetDouble(7),
                MaxX = (float)reader.GetDouble(8),
                MaxZ = (float)reader.GetDouble(9)
            });
        }

        return records;
    }

    /// <summary>Stores a new custom circuit fingerprint and returns the track id
    /// assigned to it. With an explicit <paramref name="trackId"/> (a recovered
    /// identity that must stay stable) the INSERT is attempted once and the PK
    /// violation propagates.</summary>
    public int CreateCustomTrackFingerprint(float p1x, float p1z, float p2x, float p2z, string direction, float minX, float minZ, float maxX, float maxZ, long sourceSessionId, int? trackId = null)
    {
        using var conn = Open();

        if (trackId is null)
        {
            // Assign the next id inside the custom range: one past the highest id in
            // use there, or the base itself when the range is still empty.
            using var nextCmd = conn.CreateCommand();
            // Allocates the next id in the custom range, counting only ids at or above the base,
            // so built-in track ids below it never affect the result. With no custom rows, MAX is
            // NULL and COALESCE gives 999999, so the result is 1000000. With 1000004 as the
            // highest custom id, the result is 1000005.
            nextCmd.CommandText = "SELECT COALESCE(MAX(track_id), $base - 1) + 1 FROM custom_track_fingerprints WHERE track_id >= $base";
            nextCmd.Parameters.AddWithValue("$base", CustomTrackIdBase);
            // Convert.ToInt32 narrows the long that SQLite returns.
            trackId = Convert.ToInt32(nextCmd.ExecuteScalar());
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO custom_track_fingerprints
    (track_id, p1x, p1z, p2x, p2z, direction, min_x, min_z, max_x, max_z, source_session_id, created_at)
VALUES
    ($trackId, $p1x, $p1z, $p2x, $p2z, $direction, $minX, $minZ, $maxX, $maxZ, $sourceSessionId, $createdAt)
""";
        cmd.Parameters.AddWithValue("$trackId", trackId.Value);
        cmd.Parameters.AddWithValue("$p1x", p1x);
        cmd.Parameters.AddWithValue("$p1z", p1z);
        cmd.Parameters.AddWithValue("$p2x", p2x);
        cmd.Parameters.AddWithValue("$p2z", p2z);
        cmd.Parameters.AddWithValue("$direction", direction);
        cmd.Parameters.AddWithValue("$minX", minX);
        cmd.Parameters.AddWithValue("$minZ", minZ);
        cmd.Parameters.AddWithValue("$maxX", maxX);
        cmd.Parameters.AddWithValue("$maxZ", maxZ);
        cmd.Parameters.AddWithValue("$sourceSessionId", sourceSessionId);
        // created_at records local time with its offset.
        cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();

        // Whether allocated above or passed in, this is the id that was inserted.
        return trackId.Value;
    }

    /// <summary>User-assigned display name look-up; null when unset.</summary>
    public string? GetTrackName(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM track_names WHERE track_id = $trackId";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        // When no row exists, ExecuteScalar returns null, and `as string` passes that on. name is
        // NOT NULL, so null always means "no row".
        return cmd.ExecuteScalar() as string;
    }

    public int? GetSessionCarCode(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT car_code FROM sessions WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", sessionId);
        var value = cmd.ExecuteScalar();
        // null covers both a missing session (no row) and a NULL column (DBNull). car_code is NOT
        // NULL, so here null can only mean the session does not exist.
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    public int? GetSessionTrackId(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT track_id FROM sessions WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", sessionId);
        var value = cmd.ExecuteScalar();
        // null means either no such session or a session that has not been assigned a track yet.
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    public long? GetSessionOwnerId(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT user_id FROM sessions WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", sessionId);
        var value = cmd.ExecuteScalar();
        // The result is null both for an unknown session and for a session without an owner.
        // GetSessionSkill relies on that.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    public bool UserHasSessionOnTrack(long userId, int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sessions WHERE user_id = $userId AND track_id = $trackId)";
        cmd.Parameters.AddWithValue("$userId", userId);
        cmd.Parameters.AddWithValue("$trackId", trackId);
        // EXISTS returns 0 or 1 as an integer, which comes back as long.
        return (long)cmd.ExecuteScalar()! != 0;
    }

    public void SetTrackName(int trackId, string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Upsert: on an existing row only name changes, and circuit_name keeps its value.
        cmd.CommandText = """
INSERT INTO track_names (track_id, name) VALUES ($trackId, $name)
ON CONFLICT(track_id) DO UPDATE SET name = excluded.name
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.ExecuteNonQuery();
    }

    public void SetTrackCircuit(int trackId, string? circuitName)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A brand-new track_names row has to get a usable custom name too - a placeholder
        // the user can then replace.
        cmd.CommandText = """
INSERT INTO track_names (track_id, name, circuit_name) VALUES ($trackId, 'Track ' || $trackId, $circuitName)
ON CONFLICT(track_id) DO UPDATE SET circuit_name = excluded.circuit_name
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$circuitName", circuitName ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps one point list per (track, side); saving a side again replaces its points, timestamp
    /// and source lap. The side must be 'outer' or 'inner', or the CHECK constraint rejects the
    /// insert.
    /// </summary>
    public void SaveTrackBoundary(int trackId, string side, IReadOnlyList<(float, float)> points, long sourceLapId)
    {
        // Each (x, z) tuple becomes a two-element JSON array, so the column holds
        // [[x1,z1],[x2,z2],...]. GetTrackBoundaries reads that same shape back.
        var pointsJson = JsonSerializer.Serialize(points.Select(p => new[] { p.Item1, p.Item2 }));
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO track_boundaries (track_id, side, created_at, points_json, source_lap_id)
VALUES ($trackId, $side, $createdAt, $points, $sourceLapId)
ON CONFLICT(track_id, side) DO UPDATE SET
    created_at = excluded.created_at, points_json = excluded.points_json, source_lap_id = excluded.source_lap_id
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$side", side);
        cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.Now.ToString("O"));
        cmd.Parameters.AddWithValue("$points", pointsJson);
        cmd.Parameters.AddWithValue("$sourceLapId", sourceLapId);
        cmd.ExecuteNonQuery();
    }

    public List<TrackBoundaryRecord> GetTrackBoundaries(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The lap and session joins are LEFT JOINs. A boundary whose source lap is NULL or has
        // since been deleted is still returned, with the source fields null. The lap number shown
        // is the session-local one, or the game's number when the lap has none.
        cmd.CommandText = """
SELECT tb.side, tb.points_json, tb.created_at, tb.source_lap_id, COALESCE(l.session_lap_number, l.lap_number), s.name, s.id
FROM track_boundaries tb
LEFT JOIN laps l ON l.id = tb.source_lap_id
LEFT JOIN sessions s ON s.id = l.session_id
WHERE tb.track_id = $trackId
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);

        using var reader = cmd.ExecuteReader();
        var result = new List<TrackBoundaryRecord>();
        while (reader.Read())
        {
            var side = reader.GetString(0);
            // A JSON "null" deserializes to null and is treated as no points. The tuple projection
            // reads each inner array's first two values.
            var jsonPoints = JsonSerializer.Deserialize<float[][]>(reader.GetString(1)) ?? Array.Empty<float[]>();
            result.Add(new TrackBoundaryRecord
            {
                TrackId = trackId,
                Side = side,
                Points = jsonPoints.Select(p => (p[0], p[1])).ToList(),
                CreatedAt = DateTimeOffset.Parse(reader.GetString(2)),
                SourceLapId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                SourceLapNumber = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                SourceSessionName = reader.IsDBNull(5) ? null : reader.GetString(5),
                SourceSessionId = reader.IsDBNull(6) ? null : reader.GetInt64(6)
            });
        }
        return result;
    }

    /// <summary>
    /// Lists each track id once: the UNION removes duplicates between named tracks and tracks used
    /// by sessions. Boundary presence and split count come from correlated subqueries.
    /// </summary>
    public List<TrackSummaryRecord> GetTrackSummaries()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Union of tracks with a user-assigned name OR any session.
        cmd.CommandText = """
SELECT t.track_id, tn.name, tn.circuit_name,
       EXISTS(SELECT 1 FROM track_boundaries tb WHERE tb.track_id = t.track_id AND tb.side = 'outer'),
       EXISTS(SELECT 1 FROM track_boundaries tb WHERE tb.track_id = t.track_id AND tb.side = 'inner'),
       (SELECT COUNT(*) FROM track_sector_splits ts WHERE ts.track_id = t.track_id)
FROM (
    SELECT track_id FROM track_names
    UNION
    SELECT track_id FROM sessions WHERE track_id IS NOT NULL
) t
LEFT JOIN track_names tn ON tn.track_id = t.track_id
ORDER BY tn.name IS NULL, tn.name
""";
        using var reader = cmd.ExecuteReader();
        var result = new List<TrackSummaryRecord>();
        while (reader.Read())
        {
            result.Add(new TrackSummaryRecord
            {
                TrackId = reader.GetInt32(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                CircuitName = reader.IsDBNull(2) ? null : reader.GetString(2),
                HasOuterBoundary = reader.GetInt64(3) != 0,
                HasInnerBoundary = reader.GetInt64(4) != 0,
                SectorSplitCount = reader.GetInt32(5)
            });
        }
        return result;
    }

    public List<CarUsageRecord> GetCarUsage()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // One row per car code with its session count, most used first.
        cmd.CommandText = "SELECT car_code, COUNT(*) FROM sessions GROUP BY car_code ORDER BY COUNT(*) DESC";

        using var reader = cmd.ExecuteReader();
        var result = new List<CarUsageRecord>();
        while (reader.Read())
        {
            result.Add(new CarUsageRecord { CarCode = reader.GetInt32(0), SessionCount = reader.GetInt32(1) });
        }
        return result;
    }

    /// <summary>
    /// Replaces the sector splits of a track, each with its gate.
    /// </summary>
    public void SaveTrackSectorSplits(
        int trackId, IReadOnlyList<(int SplitAfterSector, double GateAx, double GateAz, double GateBx, double GateBz)> splits)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM track_sector_splits WHERE track_id = $trackId";
            del.Parameters.AddWithValue("$trackId", trackId);
            del.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // distance_m is NOT NULL in the original schema, so 0 is written. The split's location is
        // carried by its gate columns.
        cmd.CommandText = "INSERT INTO track_sector_splits (track_id, split_after_sector, distance_m, gate_ax, gate_az, gate_bx, gate_bz)\n" +
                          "VALUES ($trackId, $split, 0, $ax, $az, $bx, $bz)";
        var splitP = cmd.Parameters.Add("$split", SqliteType.Integer);
        var axP = cmd.Parameters.Add("$ax", SqliteType.Real);
        var azP = cmd.Parameters.Add("$az", SqliteType.Real);
        var bxP = cmd.Parameters.Add("$bx", SqliteType.Real);
        var bzP = cmd.Parameters.Add("$bz", SqliteType.Real);
        // trackId is the same for every row, so it is bound once, while the per-split parameters
        // above are re-bound in the loop.
        cmd.Parameters.AddWithValue("$trackId", trackId);
        foreach (var (split, ax, az, bx, bz) in splits)
        {
            splitP.Value = split;
            axP.Value = ax;
            azP.Value = az;
            bxP.Value = bx;
            bzP.Value = bz;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<TrackSectorSplitRecord> GetTrackSectorSplits(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Rows with a NULL gate_ax are removed at startup, and the save path always writes all
        // four gates. The reads below therefore do not check for NULL.
        cmd.CommandText = "SELECT split_after_sector, gate_ax, gate_az, gate_bx, gate_bz FROM track_sector_splits WHERE track_id = $trackId ORDER BY split_after_sector";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        using var reader = cmd.ExecuteReader();
        var result = new List<TrackSectorSplitRecord>();
        while (reader.Read())
        {
            result.Add(new TrackSectorSplitRecord
            {
                TrackId = trackId,
                SplitAfterSector = reader.GetInt32(0),
                GateAx = reader.GetDouble(1),
                GateAz = reader.GetDouble(2),
                GateBx = reader.GetDouble(3),
                GateBz = reader.GetDouble(4)
            });
        }
        return result;
    }

    /// <summary>
    /// A track has at most one reference lap; saving again replaces the lap and refreshes
    /// created_at.
    /// </summary>
    public void SaveTrackSectorReferenceLap(int trackId, long lapId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO track_sector_reference (track_id, lap_id, created_at)
VALUES ($trackId, $lapId, $createdAt)
ON CONFLICT(track_id) DO UPDATE SET lap_id = excluded.lap_id, created_at = excluded.created_at
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$lapId", lapId);
        cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public long? GetTrackSectorReferenceLap(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT lap_id FROM track_sector_reference WHERE track_id = $trackId";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Keeps one verification per (track, lap); saving the same pair again overwrites it. Times are
    /// stored as a JSON array in order, for example [31250,42010,29875].
    /// </summary>
    public void SaveTrackSectorVerification(int trackId, long lapId, IReadOnlyList<int> sectorTimesMs)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO track_sector_verifications (track_id, lap_id, sector_times_json, created_at)
VALUES ($trackId, $lapId, $json, $createdAt)
ON CONFLICT(track_id, lap_id) DO UPDATE SET sector_times_json = excluded.sector_times_json, created_at = excluded.created_at
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$lapId", lapId);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(sectorTimesMs));
        cmd.Parameters.AddWithValue("$createdAt", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public List<TrackSectorVerificationRecord> GetTrackSectorVerifications(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT lap_id, sector_times_json FROM track_sector_verifications WHERE track_id = $trackId";
        cmd.Parameters.AddWithValue("$trackId", trackId);

        using var reader = cmd.ExecuteReader();
        var result = new List<TrackSectorVerificationRecord>();
        while (reader.Read())
        {
            result.Add(new TrackSectorVerificationRecord
            {
                TrackId = trackId,
                LapId = reader.GetInt64(0),
                SectorTimesMs = JsonSerializer.Deserialize<List<int>>(reader.GetString(1)) ?? new List<int>()
            });
        }
        return result;
    }

    public void DeleteTrackSectorVerification(int trackId, long lapId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM track_sector_verifications WHERE track_id = $trackId AND lap_id = $lapId";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$lapId", lapId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Upsert keyed on the track: a track has at most one start/finish gate (points A and B) with
    /// its direction vector.
    /// </summary>
    public void SaveTrackStartFinish(
        int trackId, double gateAx, double gateAz, double gateBx, double gateBz, double dirX, double dirZ)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO track_start_finish (track_id, gate_ax, gate_az, gate_bx, gate_bz, dir_x, dir_z)
VALUES ($trackId, $ax, $az, $bx, $bz, $dx, $dz)
ON CONFLICT(track_id) DO UPDATE SET
    gate_ax = excluded.gate_ax, gate_az = excluded.gate_az,
    gate_bx = excluded.gate_bx, gate_bz = excluded.gate_bz,
    dir_x = excluded.dir_x, dir_z = excluded.dir_z
""";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        cmd.Parameters.AddWithValue("$ax", gateAx);
        cmd.Parameters.AddWithValue("$az", gateAz);
        cmd.Parameters.AddWithValue("$bx", gateBx);
        cmd.Parameters.AddWithValue("$bz", gateBz);
        cmd.Parameters.AddWithValue("$dx", dirX);
        cmd.Parameters.AddWithValue("$dz", dirZ);
        cmd.ExecuteNonQuery();
    }

    public TrackStartFinishRecord? GetTrackStartFinish(int trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT gate_ax, gate_az, gate_bx, gate_bz, dir_x, dir_z FROM track_start_finish WHERE track_id = $trackId";
        cmd.Parameters.AddWithValue("$trackId", trackId);
        using var reader = cmd.ExecuteReader();
        // No row for the track means no start/finish line has been saved, and the method returns
        // null.
        if (!reader.Read()) return null;
        return new TrackStartFinishRecord
        {
            TrackId = trackId,
            GateAx = reader.GetDouble(0),
            GateAz = reader.GetDouble(1),
            GateBx = reader.GetDouble(2),
            GateBz = reader.GetDouble(3),
            DirX = reader.GetDouble(4),
            DirZ = reader.GetDouble(5)
        };
    }

    /// <summary>
    /// Position traces for every lap of a session, keyed by lap id, in one read.
    /// </summary>
    public Dictionary<long, List<LapTrackPoint>> GetSessionLapTrackPoints(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // One query by session_id, which idx_frames_session serves. Rows come grouped by lap and
        // ordered by packet. rowid breaks ties between equal packet ids in insert order, matching
        // the order GetFrames uses.
        cmd.CommandText = """
SELECT lap_id, packet_id, pos_x, pos_z
FROM frames WHERE session_id = $sessionId ORDER BY lap_id, packet_id, rowid
""";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<long, List<LapTrackPoint>>();
        while (reader.Read())
        {
            var lapId = reader.GetInt64(0);
            // Rows arrive grouped by lap, so a lap's list is created at its first row and appended
            // to afterwards. Laps with no frames get no key.
            if (!result.TryGetValue(lapId, out var points))
            {
                points = new List<LapTrackPoint>();
                result[lapId] = points;
            }
            points.Add(new LapTrackPoint(reader.GetInt32(1), reader.GetDouble(2), reader.GetDouble(3)));
        }
        return result;
    }

    /// <summary>
    /// Backfill for laps whose off-track columns are still NULL - walks the
    /// surfaceType of their stored frames and writes the off-track events and
    /// frames. Returns the number of laps processed.
    /// </summary>
    public int BackfillLapOffTrack()
    {
        // One connection for the whole backfill. There is no enclosing transaction, so each lap's
        // UPDATE is saved on its own. If the run stops early, the laps not yet done still have
        // NULL and are picked up by the next call.
        using var conn = Open();

        // Snapshot the ids first: the reader must be disposed before UPDATE
        // runs on the same connection.
        var pendingIds = new List<long>();
        using (var query = conn.CreateCommand())
        {
            query.CommandText = "SELECT id FROM laps WHERE off_track_events IS NULL";
            using var reader = query.ExecuteReader();
            while (reader.Read()) pendingIds.Add(reader.GetInt64(0));
        }

        foreach (var lapId in pendingIds)
        {
            // A fresh accumulator per lap, so counts never carry over from one lap to the next.
            var accumulator = new TrackLimits.Accumulator();
            using (var framesCmd = conn.CreateCommand())
            {
                framesCmd.CommandText = """
SELECT json_extract(extra_json, '$.surfaceType')
FROM frames WHERE lap_id = $lapId ORDER BY packet_id, rowid
""";
                framesCmd.Parameters.AddWithValue("$lapId", lapId);
                using var frames = framesCmd.ExecuteReader();
                while (frames.Read())
                    accumulator.Add(frames.IsDBNull(0) ? null : frames.GetString(0));
            }

            using var updateCmd = conn.CreateCommand();
            updateCmd.CommandText = "UPDATE laps SET off_track_events = $e, off_track_frames = $f WHERE id = $id";
            // Writing a number, even 0, makes the column non-NULL, so this lap is not selected
            // again.
            updateCmd.Parameters.AddWithValue("$e", accumulator.Events);
            updateCmd.Parameters.AddWithValue("$f", accumulator.Frames);
            updateCmd.Parameters.AddWithValue("$id", lapId);
            updateCmd.ExecuteNonQuery();
        }
        // The count of laps that were pending at the start, all of which have now been written.
        return pendingIds.Count;
    }

    public LapRecord? GetLap(long lapId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id, session_id, COALESCE(session_lap_number, lap_number), lap_number, lap_time_ms, length_meters
FROM laps WHERE id = $id
""";
        cmd.Parameters.AddWithValue("$id", lapId);

        using var reader = cmd.ExecuteReader();
        // An unknown id returns null. GetLapFramesA2pf uses this to tell "no such lap" apart from
        // "lap with no frames".
        if (!reader.Read()) return null;
        return new LapRecord
        {
            Id = reader.GetInt64(0),
            SessionId = reader.GetInt64(1),
            LapNumber = reader.GetInt32(2),
            GameLapNumber = reader.GetInt32(3),
            LapTimeMs = reader.IsDBNull(4) ? null : reader.GetInt32(4),
            LengthMeters = reader.GetDouble(5)
        };
    }

    public List<LapRecord> GetLaps(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id, session_id, COALESCE(session_lap_number, lap_number), lap_number, lap_time_ms, length_meters,
       fuel_start_level, fuel_start_capacity, off_track_events, off_track_frames, notes, tags
FROM laps WHERE session_id = $sessionId ORDER BY id
""";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);

        using var reader = cmd.ExecuteReader();
        var result = new List<LapRecord>();
        while (reader.Read())
        {
            result.Add(new LapRecord
            {
                Id = reader.GetInt64(0),
                SessionId = reader.GetInt64(1),
                LapNumber = reader.GetInt32(2),
                GameLapNumber = reader.GetInt32(3),
                LapTimeMs = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                LengthMeters = reader.GetDouble(5),
                FuelStartLevel = reader.IsDBNull(6) ? null : (float)reader.GetDouble(6),
                FuelStartCapacity = reader.IsDBNull(7) ? null : (float)reader.GetDouble(7),
                OffTrackEvents = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                OffTrackFrames = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                Notes = reader.IsDBNull(10) ? null : reader.GetString(10),
                Tags = reader.IsDBNull(11)
                    ? new List<string>()
                    : JsonSerializer.Deserialize<List<string>>(reader.GetString(11)) ?? new List<string>()
            });
        }
        return result;
    }

    public SessionSkillReport? GetSessionSkill(long sessionId)
    {
        // Returns null both for an unknown session and for one without an owner, because
        // GetSessionOwnerId gives null in both cases.
        if (GetSessionOwnerId(sessionId) == null)
            return null;

        // The analysis receives this store and reads what it needs through it.
        return SessionSkillAnalysis.Build(this, sessionId);
    }

    public List<FrameRecord> GetFrames(long lapId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT lap_id, session_id, packet_id, timestamp_ms, distance_m, pos_x, pos_y, pos_z,
       speed_kmh, rpm, throttle, brake, gear, clutch, tyre_temp_fl, tyre_temp_fr, tyre_temp_rl, tyre_temp_rr,
       steering_angle_deg, extra_json
FROM frames WHERE lap_id = $lapId ORDER BY packet_id, rowid
""";
        cmd.Parameters.AddWithValue("$lapId", lapId);

        using var reader = cmd.ExecuteReader();
        var result = new List<FrameRecord>();
        while (reader.Read())
        {
            result.Add(new FrameRecord
            {
                LapId = reader.GetInt64(0),
                SessionId = reader.GetInt64(1),
                PacketId = reader.GetInt32(2),
                TimestampMs = reader.GetInt64(3),
                DistanceMeters = reader.GetDouble(4),
                PosX = (float)reader.GetDouble(5),
                PosY = (float)reader.GetDouble(6),
                PosZ = (float)reader.GetDouble(7),
                SpeedKmh = (float)reader.GetDouble(8),
                Rpm = (float)reader.GetDouble(9),
                Throttle = (float)reader.GetDouble(10),
                Brake = (float)reader.GetDouble(11),
                Gear = reader.GetInt32(12),
                Clutch = (float)reader.GetDouble(13),
                TyreTempFL = (float)reader.GetDouble(14),
                TyreTempFR = (float)reader.GetDouble(15),
                TyreTempRL = (float)reader.GetDouble(16),
                TyreTempRR = (float)reader.GetDouble(17),
                SteeringAngleDeg = reader.IsDBNull(18) ? null : (float)reader.GetDouble(18),
                ExtraJson = reader.IsDBNull(19) ? null : reader.GetString(19)
            });
        }
        return result;
    }

    public byte[]? GetLapFramesA2pf(long lapId)
    {
        // Checking the lap first makes an unknown id return null. A real lap with no frames still
        // goes to the encoder and yields its encoding of an empty list.
        if (GetLap(lapId) is null) return null;
        // Fastest compression level.
        return LapFrameCodec.Encode(GetFrames(lapId), CompressionLevel.Fastest);
    }

    public List<RankingCandidateRecord> GetRankingCandidates(int trackId, int carCode)
    {
        var usernames = GetUsernames();

        var candidates = new List<RankingCandidateRecord>();
        // Loads every session and filters by track and car in memory. Each qualifying session
        // yields at most one candidate, so a user with several sessions can appear more than once.
        foreach (var session in GetSessions(userId: null).Where(s => s.TrackId == trackId && s.CarCode == carCode))
        {
            // Sessions without an owner, or whose owner is not in the users table, are skipped.
            if (session.UserId is not { } userId || !usernames.TryGetValue(userId, out var username)) continue;

            // The session's best lap comes from the sector summary, not from the BestLapMs column
            // that GetSessions computes. Sessions with no best lap are skipped on the next line.
            var bestLapMs = SessionAnalysis.BuildSectorSummary(this, session.Id).BestLapMs;
            if (bestLapMs is not { } best) continue;

            candidates.Add(new RankingCandidateRecord
            {
                UserId = userId,
                Username = username,
                BestLapMs = best,
                StartedAt = session.StartedAt
            });
        }
        return candidates;
    }

    public string? GetSetting(string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        // null when the key has never been set, since value is NOT NULL.
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Upsert: setting an existing key replaces its value.
        cmd.CommandText = """
INSERT INTO settings (key, value) VALUES ($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value
""";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Registers a user and returns it. The first user in an empty table becomes admin and takes
    /// over every session that has no owner. Returns null, with nothing saved, when the username is
    /// already taken.
    /// </summary>
    public UserRecord? CreateUserFirstIsAdmin(string username, string passwordHash, DateTimeOffset createdAt)
    {
        using var conn = Open();
        // deferred: false begins the transaction as non-deferred, so the write lock is held before
        // the count is read. Two registrations at the same moment therefore cannot both see an
        // empty table and both become admin.
        using var tx = conn.BeginTransaction(deferred: false);
        using var countCmd = conn.CreateCommand();
        countCmd.Transaction = tx;
        countCmd.CommandText = "SELECT COUNT(*) FROM users";
        var isFirstUser = (long)countCmd.ExecuteScalar()! == 0;
        var role = isFirstUser ? "admin" : "user";

        long id;
        using (var insertCmd = conn.CreateCommand())
        {
            insertCmd.Transaction = tx;
            // INSERT ... ON CONFLICT DO NOTHING RETURNING: the uniqueness check and
            // the insert are one atomic statement, so two simultaneous registrations
            // for the same username cannot both succeed.
            insertCmd.CommandText = """
INSERT INTO users (username, password_hash, role, created_at) VALUES ($username, $hash, $role, $createdAt)
ON CONFLICT(username) DO NOTHING
RETURNING id;
""";
            insertCmd.Parameters.AddWithValue("$username", username);
            insertCmd.Parameters.AddWithValue("$hash", passwordHash);
            insertCmd.Parameters.AddWithValue("$role", role);
            insertCmd.Parameters.AddWithValue("$createdAt", createdAt.ToString("O"));
            var idScalar = insertCmd.ExecuteScalar();
            // No id means the name was taken. Returning here disposes the transaction without
            // Commit, so nothing is written.
            if (idScalar is null or DBNull) return null;
            id = (long)idScalar;
        }

        if (isFirstUser)
        {
            // The first user claims the orphan sessions that have no owner.
            using var claimCmd = conn.CreateCommand();
            claimCmd.Transaction = tx;
            // Runs in the same transaction as the insert. Either the admin exists and owns the
            // orphan sessions, or neither change is saved.
            claimCmd.CommandText = "UPDATE sessions SET user_id = $userId WHERE user_id IS NULL";
            claimCmd.Parameters.AddWithValue("$userId", id);
            claimCmd.ExecuteNonQuery();
        }

        tx.Commit();
        // Built from the inputs instead of being read back. Username keeps the caller's spelling,
        // which is also what was stored.
        return new UserRecord { Id = id, Username = username, PasswordHash = passwordHash, Role = role, CreatedAt = createdAt };
    }

    public UserRecord? GetUserByUsername(string username)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id, username, password_hash, role, created_at
FROM users WHERE username = $username
""";
        cmd.Parameters.AddWithValue("$username", username);

        using var reader = cmd.ExecuteReader();
        // An unknown username returns null.
        if (!reader.Read()) return null;
        return new UserRecord
        {
            Id = reader.GetInt64(0),
            Username = reader.GetString(1),
            PasswordHash = reader.GetString(2),
            Role = reader.GetString(3),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(4))
        };
    }
}
