using Lorvodor.Core.Telemetry;

namespace Lorvodor.Core.Live;

/// <summary>Immutable view of the car several times a second, plus the draw history.</summary>
public sealed record LiveSnapshot
{
    public required float Throttle { get; init; }
    public required float Brake { get; init; }
    public required int Gear { get; init; }
    public required float SpeedKmh { get; init; }
    public required float Rpm { get; init; }
    /// <summary>
    /// Comes straight from the packet each tick; no lap or history state affects it.
    /// </summary>
    public required short RpmAlertMin { get; init; }
    public required short RpmAlertMax { get; init; }
    public required WheelData TyreTemps { get; init; }
    public required float FuelLevel { get; init; }
    public required float FuelCapacity { get; init; }

    /// <summary>Litres one lap takes – the average over the last five laps. <c>null</c> until a lap is timed.</summary>
    public double? FuelPerLap { get; init; }

    /// <summary>Laps left on the tank, at the current pace.</summary>
    public double? LapsOfFuel { get; init; }

    public required int Lap { get; init; }

    /// <summary>Elapsed time of the current lap in milliseconds.</summary>
    public int? LapElapsedMs { get; init; }

    /// <summary>How the car stands against the fastest lap, at this same distance: negative is faster.</summary>
    public int? DeltaMs { get; init; }

    /// <summary>The fastest lap the delta is measured against.</summary>
    public int? ReferenceLapMs { get; init; }

    public int? LastLapMs { get; init; }
    public int? BestLapMs { get; init; }

    /// <summary>The most recent <see cref="LiveDashboard.HistoryLength"/> draw samples, oldest first.</summary>
    public required float[] ThrottleHistory { get; init; }
    public required float[] BrakeHistory { get; init; }

    /// <summary>Samples pushed so far. A change is a tick arriving.</summary>
    public long HistoryCount { get; init; }
}
