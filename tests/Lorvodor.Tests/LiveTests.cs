using Lorvodor.Core.Live;
using Lorvodor.Core.Telemetry;

namespace Lorvodor.Tests;

public sealed class LiveDashboardTests
{
    private int _packetId = 5000;

    /// <summary>One lap of 20 packets round the circle, <paramref name="step"/> ticks apart, burning <paramref name="fuel"/> litres.</summary>
    private void Lap(LiveDashboard dash, short lap, float fuelAtStart, float fuel, int? lastLapMs, int step = 1, int carCode = 3412, int frames = 20, int first = 0)
    {
        for (var i = first; i < first + frames; i++)
        {
            var angle = 2 * Math.PI * i / 20;
            dash.OnPacket(Wire.Packet(new SimulatedFrame
            {
                PacketId = _packetId += step,
                PosX = (float)(300 * Math.Cos(angle)),
                PosZ = (float)(300 * Math.Sin(angle)),
                CurrentLap = lap,
                LastLapTimeMs = lastLapMs,
                FuelLevel = fuelAtStart - fuel * i / 20,
                FuelCapacity = 60,
                CarCode = carCode,
                Throttle = i / 20f,
                Gear = 3,
            }));
        }
    }

    // Job 17: fuel over the last five timed laps, and the delta to the fastest lap at this distance.
    [Fact]
    public void SnapshotAveragesFuelAndMeasuresTheDeltaToTheFastestLap()
    {
        var dash = new LiveDashboard();
        Assert.Null(dash.Snapshot());
        float fuel = 60;
        // Lap 1 is joined mid-way: neither timed nor counted for fuel.
        Lap(dash, 1, fuel, 9, null);
        fuel -= 9;
        short lap = 2;
        foreach (var use in new float[] { 1, 2, 3, 4, 5, 6 })
        {
            Lap(dash, lap, fuel, use, lap == 2 ? null : 61000 - lap);
            fuel -= use;
            lap++;
        }
        // Lap 8 at half pace, measured against the fastest so far.
        Lap(dash, lap, fuel, 1, 61000 - lap, step: 2, frames: 11);

        var s = dash.Snapshot()!;
        Assert.Equal(4, s.FuelPerLap!.Value, 3);   // laps 3 to 7 used 2..6
        Assert.Equal(s.FuelLevel / 4, s.LapsOfFuel!.Value, 3);
        Assert.Equal(61000 - 8, s.ReferenceLapMs);   // lap 7's, reported as lap 8 began
        Assert.Equal((int)Math.Round(20 * 1001.0 / 60), s.LapElapsedMs);
        Assert.Equal((int)Math.Round(10 * 1001.0 / 60), s.DeltaMs);
        Assert.Equal((8, 3), (s.Lap, s.Gear));
    }

    [Fact]
    public void PausesAreNotTimedAndACarChangeStartsOver()
    {
        var dash = new LiveDashboard();
        Lap(dash, 1, 60, 1, null);
        Lap(dash, 2, 59, 1, null);
        Lap(dash, 3, 58, 1, 60000, frames: 5);
        var before = dash.Snapshot()!.LapElapsedMs;
        _packetId += 500;   // the game in its menus: the counter runs on, the car stands still
        Lap(dash, 3, 58, 1, 60000, frames: 1, first: 4);
        Assert.Equal(before, dash.Snapshot()!.LapElapsedMs);
        Assert.NotNull(dash.Snapshot()!.FuelPerLap);

        Lap(dash, 3, 50, 1, 60000, carCode: 999, frames: 3);
        var other = dash.Snapshot()!;
        Assert.Equal((null, null, null, (int?)null), (other.FuelPerLap, other.ReferenceLapMs, other.DeltaMs, other.LapElapsedMs));
    }

    [Fact]
    public void HistoryRunsOldestFirst()
    {
        var dash = new LiveDashboard();
        Lap(dash, 1, 60, 1, null, frames: 20);
        var s = dash.Snapshot()!;
        Assert.Equal(20, s.HistoryCount);
        Assert.Equal(LiveDashboard.HistoryLength, s.ThrottleHistory.Length);
        Assert.Equal(19 / 20f, s.ThrottleHistory[^1], 2);
        Assert.Equal(18 / 20f, s.ThrottleHistory[^2], 2);
        Assert.Equal(0f, s.ThrottleHistory[0]);
    }

    [Fact]
    public void PlayheadTrailsTheNewestSampleAndSnapsWhenFarOff()
    {
        var head = new TracePlayhead();
        Assert.Equal(96, head.Advance(100, 0.016));           // first call: on the target
        var next = head.Advance(101, 1 / TracePlayhead.SamplesPerSecond);
        Assert.Equal(96 + 1 + 1 / 15.0, next, 6);              // one sample behind its target: a little faster
        Assert.Equal(next, head.Advance(101, -1), 6);         // time never runs back
        Assert.Equal(101, head.Advance(101, 10), 3);          // never past the newest
        Assert.Equal(496, head.Advance(500, 0.016));           // far off: snaps
        Assert.Equal(0, new TracePlayhead().Advance(2, 0));    // held at zero
    }
}
