using Lorvodor.Core.Analysis;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Telemetry;

namespace Lorvodor.Core.Live;

public sealed class LiveDashboard
{
    public const int HistoryLength = 360;

    private const int FuelLapsAveraged = 5;
    private const double MinFuelPerLap = 0.01;
    private const double ReferenceOverrunM = 50;
    private const double MsPerTick = 1001.0 / 60;

    private readonly object _lock = new();
    private readonly float[] _throttle = new float[HistoryLength];
    private readonly float[] _brake = new float[HistoryLength];
    private int _historyNext;
    private long _historyCount;

    private int _carCode = -1;
    private TelemetryPacket? _last;

    private int? _lap;

    // False for a lap we walked into mid-way through: it starts where we joined, not at
    // the line, so its number and its time are not a lap time and must not feed the delta
    // or the fuel average.
    private bool _lapFromLine;
    private Vector3 _lapStart;
    private float _lapStartFuel;

    // The time is counted, not read off the clock: the driver can stop the game without
    // losing their place, and time spent in the menus must not end up in the lap.
    private long _lapTicks;
    private double _lapDistance;
    private int _prevPacketId;
    private Vector3 _prevPos;

    private List<(double Distance, double Ms)> _lapTrace = [];
    private readonly Queue<double> _fuelUse = new();

    private List<(double Distance, double Ms)>? _reference;
    private int _referenceMs;

    public void OnPacket(TelemetryPacket packet)
    {
        lock (_lock)
        {
            _last = packet;
            if (!packet.IsOnTrack || packet.IsLoading || packet.IsPaused) return;

            if (packet.CarCode != _carCode)
            {
                // A different car carries none of the last car's laps: its fuel, its pace
                // and its reference lap start again from zero.
                _carCode = packet.CarCode;
                _reference = null;
                _fuelUse.Clear();
                _lap = null;
            }

            if (_lap is not { } lap)
            {
                BeginLap(packet, fromLine: false);
            }
            else if (packet.CurrentLap != lap)
            {
                FinishLap(lap, packet);
                // Only a counter that moved up by exactly one means the car crossed the line; any
                // other jump starts a lap that is not timed.
                BeginLap(packet, fromLine: packet.CurrentLap == lap + 1);
            }
            else
            {
                Advance(packet);
            }

            _throttle[_historyNext] = packet.Throttle;
            _brake[_historyNext] = packet.Brake;
            _historyNext = (_historyNext + 1) % HistoryLength;
            _historyCount++;
        }
    }

    public LiveSnapshot? Snapshot()
    {
        lock (_lock)
        {
            if (_last is not { } p) return null;
            double? fuelPerLap = _fuelUse.Count > 0 ? _fuelUse.Average() : null;
            // Left null for a lap joined mid-way, so no delta is drawn for a time that did not
            // start at the line.
            int? elapsedMs = _lap is not null && _lapFromLine ? (int)Math.Round(_lapTicks * MsPerTick) : null;
            return new LiveSnapshot
            {
                Throttle = p.Throttle,
                Brake = p.Brake,
                Gear = p.CurrentGear,
                SpeedKmh = p.SpeedKmh,
                Rpm = p.EngineRpm,
                RpmAlertMin = p.MinAlertRpm,
                RpmAlertMax = p.MaxAlertRpm,
                TyreTemps = p.TyreTemperature,
                FuelLevel = p.FuelLevel,
                FuelCapacity = p.FuelCapacity,
                FuelPerLap = fuelPerLap,
                LapsOfFuel = fuelPerLap is { } f ? p.FuelLevel / f : null,
                Lap = p.CurrentLap,
                LapElapsedMs = elapsedMs,
                DeltaMs = elapsedMs is { } e ? DeltaAt(_lapDistance, e) : null,
                ReferenceLapMs = _reference is not null ? _referenceMs : null,
                LastLapMs = p.LastLapTimeMs,
                BestLapMs = p.BestLapTimeMs,
                ThrottleHistory = Ordered(_throttle),
                BrakeHistory = Ordered(_brake),
                HistoryCount = _historyCount,
            };
        }
    }

    private void BeginLap(TelemetryPacket packet, bool fromLine)
    {
        _lap = packet.CurrentLap;
        _lapFromLine = fromLine;
        _lapStart = packet.Position;
        _lapStartFuel = packet.FuelLevel;
        _lapTicks = 0;
        _lapDistance = 0;
        _lapTrace = [(0, 0)];
        _prevPacketId = packet.PacketId;
        _prevPos = packet.Position;
    }

    private void Advance(TelemetryPacket packet)
    {
        long gap = packet.PacketId - _prevPacketId;
        double dx = packet.Position.X - _prevPos.X, dy = packet.Position.Y - _prevPos.Y, dz = packet.Position.Z - _prevPos.Z;

        // The game stops sending telemetry while paused or in the menus, while the packet
        // counter runs on. A long gap with the car still standing where it was is such a
        // pause: it is not driving time and does not count toward the lap.
        bool paused = gap >= GamePauses.MinTicks && dx * dx + dz * dz < GamePauses.MaxMoveM * GamePauses.MaxMoveM;

        // A gap of zero or less, a repeated or out-of-order packet, adds no time, though its
        // movement still adds distance.
        if (gap > 0 && !paused) _lapTicks += gap;
        _lapDistance += Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Every tick adds one point, so the trace grows with the lap; a reference keeps its list
        // and never sees later additions, since BeginLap starts a fresh list.
        _lapTrace.Add((_lapDistance, _lapTicks * MsPerTick));

        _prevPacketId = packet.PacketId;
        _prevPos = packet.Position;
    }

    private void FinishLap(int lap, TelemetryPacket next)
    {
        // Anything else, and the counter jumped: a reset, a replay, or a lap whose crossing
        // we never saw.
        if (next.CurrentLap != lap + 1 || !_lapFromLine) return;

        double used = _lapStartFuel - next.FuelLevel;
        // A lap that used almost nothing, or gained fuel in a pit stop, would pull the average
        // toward zero.
        if (used >= MinFuelPerLap)
        {
            _fuelUse.Enqueue(used);
            // Holds at most five laps; the oldest falls out first.
            if (_fuelUse.Count > FuelLapsAveraged) _fuelUse.Dequeue();
        }

        // Only a lap driven from the line may become the reference: _lapTrace must run from
        // this line to the next, or its distances mean nothing.
        if (next.LastLapTimeMs is { } t && t > 0
            && !RollingStartLap.Is(lap, _lapStart.X, _lapStart.Z, _prevPos.X, _prevPos.Z)
            && (_reference is null || t < _referenceMs))
        {
            _reference = _lapTrace;
            _referenceMs = t;
        }
    }

    // Where the car is on the reference lap is where the reference lap stood this far: the
    // two races start from the same point, and the graph is the same map read twice.
    private int? DeltaAt(double distance, int elapsedMs)
    {
        var trace = _reference;
        // Past the end of the reference by more than 50 m, the car has taken a longer path and a
        // delta would stretch the last point.
        if (trace is null || trace.Count <= 1 || distance > trace[^1].Distance + ReferenceOverrunM) return null;

        int lo = 0, hi = trace.Count - 1;
        // Binary search for the two points around the distance; the trace is sorted since distance
        // only grows.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (trace[mid].Distance <= distance) lo = mid;
            else hi = mid;
        }
        var (d0, ms0) = trace[lo];
        var (d1, ms1) = trace[hi];
        // Between points at 100 m/1600 ms and 110 m/1766 ms, 105 m reads 1683 ms; equal distances
        // take the first.
        double reference = d1 > d0 ? ms0 + (ms1 - ms0) * Math.Clamp((distance - d0) / (d1 - d0), 0, 1) : ms0;

        return (int)Math.Round(elapsedMs - reference);
    }

    private float[] Ordered(float[] ring)
    {
        var ordered = new float[HistoryLength];
        // _historyNext is the oldest sample, so the part from it to the end comes first.
        int tail = HistoryLength - _historyNext;
        Array.Copy(ring, _historyNext, ordered, 0, tail);
        Array.Copy(ring, 0, ordered, tail, _historyNext);
        return ordered;
    }
}
