using System.Text.Json;
using System.Threading.Channels;
using Lorvodor.Core.Analysis;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Lorvodor.Core.TrackDetection;

namespace Lorvodor.Core.Recording;

/// <summary>
/// Buffers the lap in progress in memory and only persists a lap once it's actually finished (the next lap started) — so
/// stopping a session mid-lap never leaves a half-lap in the database; the in-progress lap is just discarded.
/// The first lap recorded in each game session is treated as the rolling-start lap and discarded the same way, as is
/// a lap for which the game reports no valid lap time.
///
/// <para><b>All the database work (a lap's frames and off-track summary, the game session's create/finish writes) runs on
/// a background task, not on the telemetry thread.</b> The cheap bookkeeping happens synchronously under the lock, and
/// each write is handed to a single background reader through a channel, so SQLite I/O never stalls packet processing.</para>
/// </summary>
public sealed class SessionRecorder
{
    /// <summary>Lap transitions the recorder waits out before matching a lap against the track catalog.</summary>
    private const int MinLapTransitionsBeforeMatching = 2;

    private readonly TelemetryDatabase _db;
    private readonly TrackDetector? _trackDetector;

    private readonly object _lock = new();
    /// <summary>
    /// Unbounded, so enqueuing never blocks or drops under the lock; a single reader keeps writes
    /// in order, which is what lets a session's create run before its laps, track updates and end.
    /// </summary>
    private readonly Channel<Action> _writes = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>A game session being recorded — created only once the first on-track packet arrives.</summary>
    private sealed class SessionHandle
    {
        public long Id;
        public int LapsSaved;
    }

    private bool _recording;
    private string _sessionName = "";
    private string? _gameMode;
    private string? _tyreCompound;
    private long _ownerUserId;

    // Created on the first on-track, unpaused, non-loading packet, so starting a recording without driving creates no session at all.
    private SessionHandle? _session;
    /// <summary>The game's current lap number (<see cref="TelemetryPacket.CurrentLap"/>); -1 until the game session's first packet.</summary>
    private int _lapNumber = -1;
    /// <summary>The last lap handed off for saving: the game's lap number and its renumbered session lap number — see <see cref="LapNumbering"/>.</summary>
    private (int GameLap, int SessionLap)? _lastSavedLap;
    private List<FrameRecord> _currentLapBuffer = [];
    private double _lapDistance;
    private float _lapStartFuelLevel;
    private float _lapStartFuelCapacity;
    private Vector3? _lastPosition;
    private int _framesInSession;
    private TrackLimits.Accumulator _lapOffTrack = new();
    private bool _discardCurrentLap;

    private int _lapTransitions;
    private int? _detectedTrackId;
    private double? _bestMatchIoU;
    private int? _bestMatchTrackId;

    private float _bboxMinX, _bboxMinZ, _bboxMaxX, _bboxMaxZ;
    private bool _bboxHasData;

    public SessionRecorder(TelemetryDatabase db, TrackDetector? trackDetector = null)
    {
        _db = db;
        _trackDetector = trackDetector;

        // The writer loop runs for the lifetime of the recorder; nothing in this class completes
        // the channel, so it is never stopped here.
        _ = Task.Run(ProcessWritesAsync);
    }

    /// <summary>Raised on the background writer (not the thread that enqueued the work) when a queued write fails — callers should marshal this out rather than surface it directly.</summary>
    public event Action<string, Exception>? Error;

    /// <summary>Resolves once every previously enqueued write has been saved.</summary>
    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously so a waiter can't resume on, and hold up, the writer
        // loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Because the reader is single and in order, this marker completes only after every write
        // queued before it.
        Enqueue(() => done.SetResult());
        return done.Task.WaitAsync(cancellationToken);
    }

    private void Enqueue(Action write) => _writes.Writer.TryWrite(write);

    private async Task ProcessWritesAsync()
    {
        await foreach (var write in _writes.Reader.ReadAllAsync())
        {
            try
            {
                write();
            }
            catch (Exception ex)
            {
                try
                {
                    // Handler exceptions are swallowed so a faulty subscriber can't end the loop
                    // and halt all later writes.
                    Error?.Invoke("A queued recording write to SQLite failed", ex);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Activates recording with the given name, which stays bound to all future packets until StopRecording.</summary>
    /// <param name="ownerUserId">the id of the user who is recording; stored on the game session.</param>
    public void StartRecording(string sessionName, long ownerUserId, string? gameMode = null, string? tyreCompound = null)
    {
        lock (_lock)
        {
            // A second start while already recording is ignored and keeps the current name, mode
            // and owner.
            if (_recording)
            {
                return;
            }

            _recording = true;
            // A blank name is replaced with a timestamped default taken from local time.
            _sessionName = string.IsNullOrWhiteSpace(sessionName) ? $"Sesión {DateTimeOffset.Now:yyyy-MM-dd HH:mm}" : sessionName;
            _gameMode = GameModes.Normalize(gameMode);
            _tyreCompound = string.IsNullOrWhiteSpace(tyreCompound) ? null : tyreCompound;
            _ownerUserId = ownerUserId;
            // No session is created here; ProcessPacket creates it on the first drivable packet,
            // so an idle start writes nothing.
            _session = null;
            _lapNumber = -1;
            _lastSavedLap = null;
            _lapDistance = 0;
            _lastPosition = null;
            _framesInSession = 0;
            _currentLapBuffer = [];
            _lapOffTrack = new TrackLimits.Accumulator();
            _discardCurrentLap = false;

            _lapTransitions = 0;
            _detectedTrackId = null;
            _bestMatchTrackId = null;
            _bestMatchIoU = null;
            _bboxHasData = false;
        }
    }

    /// <summary>Stops the active game session; the in-progress lap is discarded, never saved half-finished.</summary>
    public void StopRecording()
    {
        lock (_lock)
        {
            if (!_recording)
            {
                return;
            }

            // Only a session that was actually created gets an end write; the buffered lap is
            // simply left behind and never saved.
            if (_session is { } session)
            {
                var endedAt = DateTimeOffset.Now;
                // The end time is captured now, under the lock, not when the queued write
                // eventually runs.
                Enqueue(() => _db.EndSession(session.Id, endedAt));
            }

            _recording = false;
        }
    }

    public RecordingStatus GetStatus()
    {
        lock (_lock)
        {
            return new RecordingStatus
            {
                IsRecording = _recording,
                SessionId = _session is { Id: not 0 } ? _session.Id : null,
                SessionName = _recording ? _sessionName : null,
                CurrentLapNumber = _lapNumber < 1 ? _lapNumber : LapNumbering.SessionLapNumber(_lastSavedLap, _lapNumber),
                FramesRecorded = _framesInSession,
                LapsRecorded = _session is { } session ? Volatile.Read(in session.LapsSaved) : 0,
                DetectedTrackId = _detectedTrackId,
                LapTransitions = _lapTransitions,
                BestMatchTrackId = _bestMatchTrackId,
                BestMatchIoU = _bestMatchIoU,
                OwnerUserId = _recording ? _ownerUserId : null
            };
        }
    }

    /// <summary>Manual override by the user: set this game session's track explicitly, regardless of what the auto-detection thinks.
    /// Only valid while recording and once a game session actually exists.</summary>
    public bool ConfirmTrack(int trackId)
    {
        lock (_lock)
        {
            // Refuses when no session exists yet, since there is no row to attach the track to.
            if (!_recording || _session is not { } session)
            {
                return false;
            }

            // Setting this also stops auto-detection, which only runs while no track is pinned.
            _detectedTrackId = trackId;
            Enqueue(() => _db.UpdateSessionTrack(session.Id, trackId));
            return true;
        }
    }

    public void OnPacket(TelemetryPacket packet)
    {
        lock (_lock)
        {
            try
            {
                ProcessPacket(packet);
            }
            catch
            {
                // A failure part-way through a packet may leave the lap buffer inconsistent, so
                // that lap is marked for discard before rethrowing.
                _discardCurrentLap = true;
                throw;
            }
        }
    }

    private void ProcessPacket(TelemetryPacket packet)
    {
        if (!_recording)
        {
            return;
        }

        // Only record while actually driving: on track, not paused and not loading.
        if (!packet.IsOnTrack || packet.IsPaused || packet.IsLoading)
        {
            return;
        }

        var pos = packet.Position;

        if (_session is null)
        {
            // Values are copied into locals so the queued create uses them as they are now, not as
            // fields may later change. An explicit mode wins over the car-count suggestion.
            var (name, carCode, startedAt, ownerUserId, gameMode, tyreCompound) = (_sessionName, packet.CarCode, DateTimeOffset.Now, _ownerUserId, _gameMode ?? GameModes.Suggest(packet.PreRaceNumCars), _tyreCompound);
            var session = new SessionHandle();
            // The session id is written by the background writer once the insert runs; later
            // queued writes read it after that, because the channel keeps order.
            Enqueue(() => Volatile.Write(ref session.Id, _db.CreateSession(name, carCode, startedAt, ownerUserId, gameMode, tyreCompound)));
            _session = session;
            BeginLap(packet.CurrentLap, packet.FuelLevel, packet.FuelCapacity);
            // Set after BeginLap, which clears the flag, so the first lap stays marked for
            // discard.
            _discardCurrentLap = true; // the game session's first lap is the rolling-start lap (see class comment)
        }

        if (packet.CurrentLap > 0)
        {
            // Feed the track's bounding box only once the game's lap counter has started.
            AccumulateBounds(pos);
        }

        if (packet.CurrentLap != _lapNumber)
        {
            var prevPos = _lastPosition;
            // A lap time counts only when the counter advanced by exactly one; jumps or resets
            // give null, so FinishLap drops that lap.
            var validLapTimeMs = packet.CurrentLap == _lapNumber + 1 ? packet.LastLapTimeMs : null;
            // Finish must run before BeginLap, which replaces the buffer and resets distance, fuel
            // and the lap number being saved.
            FinishLap(validLapTimeMs);
            BeginLap(packet.CurrentLap, packet.FuelLevel, packet.FuelCapacity);
            _lapTransitions++;

            // The last position of the old lap and the first of the new one bracket the
            // start/finish crossing; on a session's first lap change there may be no previous
            // position.
            if (prevPos is { } crossingStart)
            {
                TryDetectTrack(crossingStart, pos);
            }
        }

        // Distance keeps accumulating across the lap reset, so a lap's first frame already
        // includes the step across the line.
        if (_lastPosition is { } last)
        {
            double dx = pos.X - last.X;
            double dy = pos.Y - last.Y;
            double dz = pos.Z - last.Z;
            _lapDistance += Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        _lastPosition = pos;

        // Frames are timestamped with local wall-clock time at receipt, not with a time from the
        // packet.
        _currentLapBuffer.Add(new FrameRecord
        {
            PacketId = packet.PacketId,
            TimestampMs = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            DistanceMeters = _lapDistance,
            PosX = pos.X,
            PosY = pos.Y,
            PosZ = pos.Z,
            SpeedKmh = packet.SpeedKmh,
            Rpm = packet.EngineRpm,
            Throttle = packet.Throttle,
            Brake = packet.Brake,
            Gear = packet.CurrentGear,
            Clutch = packet.Clutch,
            TyreTempFL = packet.TyreTemperature.FrontLeft,
            TyreTempFR = packet.TyreTemperature.FrontRight,
            TyreTempRL = packet.TyreTemperature.RearLeft,
            TyreTempRR = packet.TyreTemperature.RearRight,
            SteeringAngleDeg = packet.SteeringAngleDeg,
            ExtraJson = JsonSerializer.Serialize(BuildExtraData(packet), ExtraJsonOptions)
        });

        _lapOffTrack.Add(packet.SurfaceType);
        _framesInSession++;
    }

    private void AccumulateBounds(Vector3 pos)
    {
        if (!_bboxHasData)
        {
            _bboxMinX = _bboxMaxX = pos.X;
            _bboxMinZ = _bboxMaxZ = pos.Z;
            _bboxHasData = true;
            return;
        }

        if (pos.X < _bboxMinX) _bboxMinX = pos.X;
        if (pos.X > _bboxMaxX) _bboxMaxX = pos.X;
        if (pos.Z < _bboxMinZ) _bboxMinZ = pos.Z;
        if (pos.Z > _bboxMaxZ) _bboxMaxZ = pos.Z;
    }

    /// <summary>Only runs while no track is pinned yet for this game session.</summary>
    private void TryDetectTrack(Vector3 crossingStart, Vector3 crossingEnd)
    {
        if (_trackDetector is null || _detectedTrackId is not null || !_bboxHasData)
        {
            return;
        }

        // Wait through the first lap completions before matching at all.
        if (_lapTransitions < MinLapTransitionsBeforeMatching)
        {
            return;
        }

        // Asks for up to 3 candidates within 2% of the best one; the best candidate is remembered
        // for status even when it isn't pinned.
        var matches = _trackDetector.FindMatches(crossingStart, crossingEnd, (_bboxMinX, _bboxMinZ, _bboxMaxX, _bboxMaxZ), 3, 0.02);

        if (matches.Count > 0)
        {
            _bestMatchTrackId = matches[0].TrackId;
            _bestMatchIoU = matches[0].IoU;
        }

        // Pin the track only when exactly one layout matches and its IoU over 0.96 shows it essentially covers the driven bounding box.
        if (matches.Count == 1 && matches[0].IoU > TrackDetector.ConfidentMatchIoU)
        {
            var trackId = matches[0].TrackId;
            var session = _session!; // non-null here: only called on a lap change within a game session
            _detectedTrackId = trackId;
            Enqueue(() => _db.UpdateSessionTrack(session.Id, trackId));
        }
    }

    private void BeginLap(int lapNumber, float fuelLevel, float fuelCapacity)
    {
        _lapNumber = lapNumber;
        _lapDistance = 0;
        _lapStartFuelLevel = fuelLevel;
        _lapStartFuelCapacity = fuelCapacity;
        _currentLapBuffer = [];
        _lapOffTrack = new TrackLimits.Accumulator();
        // A new lap starts kept by default; the session's first lap and failed packets set the
        // flag again afterwards.
        _discardCurrentLap = false;
    }

    /// <summary>The buffered lap completed: hand it (with its buffered off-track summary and the lap time the game itself recorded for it) off to the background writer
    /// to persist; the buffer is replaced (without waiting for that save) so recording continues unaffected.</summary>
    private void FinishLap(int? lapTimeMs)
    {
        // Lap 0 and below are never saved, nor are laps without a valid game lap time.
        if (_currentLapBuffer.Count == 0 || _discardCurrentLap || _lapNumber < 1 || lapTimeMs is not { } validLapTimeMs)
        {
            return; // nothing to save: an empty or discarded lap, no counted lap yet, or no valid lap time
        }

        // Safety net: a first lap whose start and end are far apart is the rolling-start lap even if the discard flag was lost.
        if (RollingStartLap.Is(_lapNumber, _currentLapBuffer))
        {
            return;
        }

        var session = _session!; // non-null here: FinishLap only runs after the game session was created
        // The buffer list is handed to the writer and not reused; BeginLap assigns a fresh list
        // instead of clearing it.
        var frames = _currentLapBuffer;
        var lapNumber = _lapNumber;
        // Numbered and recorded here, before the write runs, so later laps are numbered even if
        // this save fails.
        var sessionLapNumber = LapNumbering.SessionLapNumber(_lastSavedLap, lapNumber);
        _lastSavedLap = (lapNumber, sessionLapNumber);
        var lengthMeters = _lapDistance;
        var fuelStartLevel = _lapStartFuelLevel;
        var fuelStartCapacity = _lapStartFuelCapacity;
        var offTrack = _lapOffTrack.ToSummary();

        Enqueue(() =>
        {
            _db.SaveCompletedLap(session.Id, lapNumber, sessionLapNumber, validLapTimeMs, lengthMeters, fuelStartLevel, fuelStartCapacity, frames, offTrack);
            // Incremented only after a successful save, so a failed write doesn't count the lap.
            Interlocked.Increment(ref session.LapsSaved);
        });
    }

    /// <summary>
    /// Web defaults give camelCase names in the stored extra JSON; one shared options instance is
    /// reused for every frame.
    /// </summary>
    private static readonly JsonSerializerOptions ExtraJsonOptions = new(JsonSerializerDefaults.Web);

    private static FrameExtraData BuildExtraData(TelemetryPacket packet) => new()
    {
        WorldVelocityX = packet.WorldVelocity.X,
        WorldVelocityY = packet.WorldVelocity.Y,
        WorldVelocityZ = packet.WorldVelocity.Z,
        RotationX = packet.Rotation.X,
        RotationY = packet.Rotation.Y,
        RotationZ = packet.Rotation.Z,
        OrientationRelativeToNorth = packet.OrientationRelativeToNorth,
        AngularVelocityX = packet.AngularVelocity.X,
        AngularVelocityY = packet.AngularVelocity.Y,
        AngularVelocityZ = packet.AngularVelocity.Z,
        BodyHeight = packet.BodyHeight,
        TurboBoost = packet.TurboBoost,
        OilPressure = packet.OilPressure,
        WaterTemp = packet.WaterTemp,
        OilTemp = packet.OilTemp,
        BestLapTimeMs = packet.BestLapTimeMs,
        LastLapTimeMs = packet.LastLapTimeMs,
        DayTimeProgressionMs = packet.DayTimeProgressionMs,
        RaceStartPosition = packet.RaceStartPosition,
        PreRaceNumCars = packet.PreRaceNumCars,
        MinAlertRpm = packet.MinAlertRpm,
        MaxAlertRpm = packet.MaxAlertRpm,
        CalculatedMaxSpeed = packet.CalculatedMaxSpeed,
        Flags = (short)packet.Flags,
        SuggestedGear = packet.SuggestedGear,
        RoadPlaneX = packet.RoadPlane.X,
        RoadPlaneY = packet.RoadPlane.Y,
        RoadPlaneZ = packet.RoadPlane.Z,
        RoadPlaneDistance = packet.RoadPlaneDistance,
        WheelRevsFL = packet.WheelRevsPerSecond.FrontLeft,
        WheelRevsFR = packet.WheelRevsPerSecond.FrontRight,
        WheelRevsRL = packet.WheelRevsPerSecond.RearLeft,
        WheelRevsRR = packet.WheelRevsPerSecond.RearRight,
        TyreRadiusFL = packet.TyreRadius.FrontLeft,
        TyreRadiusFR = packet.TyreRadius.FrontRight,
        TyreRadiusRL = packet.TyreRadius.RearLeft,
        TyreRadiusRR = packet.TyreRadius.RearRight,
        SuspensionHeightFL = packet.SuspensionHeight.FrontLeft,
        SuspensionHeightFR = packet.SuspensionHeight.FrontRight,
        SuspensionHeightRL = packet.SuspensionHeight.RearLeft,
        SuspensionHeightRR = packet.SuspensionHeight.RearRight,
        ClutchEngagement = packet.ClutchEngagement,
        RpmAfterClutch = packet.RpmAfterClutch,
        TransmissionTopSpeed = packet.TransmissionTopSpeed,
        GearRatios = packet.GearRatios,
        WheelRotationRad = packet.WheelRotationRad,
        SteeringAngularVelocityRadPerSec = packet.SteeringAngularVelocityRadPerSec,
        Sway = packet.Sway,
        Heave = packet.Heave,
        Surge = packet.Surge,
        ThrottleFiltered = packet.ThrottleFiltered,
        BrakeFiltered = packet.BrakeFiltered,
        TorqueVectors = packet.TorqueVectors,
        EnergyRecovery = packet.EnergyRecovery,
        SurfaceType = packet.SurfaceType,
        CurrentLapTimeMsRaw = packet.CurrentLapTimeMsRaw,
        SteeringAngleFrontLeftDeg = packet.SteeringAngleFrontLeftDeg,
        SteeringAngleFrontRightDeg = packet.SteeringAngleFrontRightDeg,
        WheelBaseMeters = packet.WheelBaseMeters,
        CarCategory = packet.CarCategory
    };
}
