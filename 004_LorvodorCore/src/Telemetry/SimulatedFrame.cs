namespace Lorvodor.Core.Telemetry;

/// <summary>
/// Mutable telemetry source driven entirely by Sim mode. Unlike
/// <see cref="TelemetryPacket"/> this isn't a byte decoder, it just holds
/// the values each channel reads.
/// </summary>
public sealed class SimulatedFrame
{
    public int PacketId { get; set; }
    // mirrors TelemetryPacket.Position.
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    /// <summary>
    /// Unlike TelemetryPacket.SpeedKmh this is kept in m/s.
    /// </summary>
    public float SpeedMetersPerSecond { get; set; }
    // mirrors TelemetryPacket.EngineRpm.
    public float EngineRpm { get; set; }
    public float FuelLevel { get; set; } = 100f;
    public float FuelCapacity { get; set; } = 100f;
    public SimulatorFlags Flags { get; set; } = SimulatorFlags.CarOnTrack | SimulatorFlags.InGear;
    public short CurrentLap { get; set; }
    public short TotalLaps { get; set; }
    public short PreRaceNumCars { get; set; }
    // mirrors TelemetryPacket.BestLapTimeMs/LastLapTimeMs, both nullable.
    public int? BestLapTimeMs { get; set; }
    public int? LastLapTimeMs { get; set; }
    // mirrors TelemetryPacket.Throttle/Brake, already as a 0.0-1.0 fraction,
    // not the raw 0-255 byte the real decode reads.
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public int Gear { get; set; } = 3;
    public int CarCode { get; set; }
    public float TyreTemp { get; set; } = 80f;
    /// <summary>
    /// Has no initializer and stays null until Sim mode assigns it.
    /// </summary>
    public float[] TyreTemps { get; set; }
    // mirrors TelemetryPacket.MinAlertRpm/MaxAlertRpm.
    public short MinAlertRpm { get; set; }
    public short MaxAlertRpm { get; set; }
    // mirrors TelemetryPacket.CurrentLapTimeMsRaw.
    public int CurrentLapTimeMs { get; set; }
    // mirrors TelemetryPacket.SteeringAngleDeg, the averaged front-wheel steering angle.
    public float SteeringAngleDeg { get; set; }
    /// <summary>
    /// Four characters, the same width ReadFixedString decodes at 0x158.
    /// </summary>
    public string SurfaceType { get; set; } = "TTTT";
}
