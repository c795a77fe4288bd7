/*
 * Turns one decrypted telemetry datagram into a read-only snapshot by reading little-endian fields
 * at fixed byte offsets. The constructor fills the always-present block from the first 296 bytes,
 * then fills each optional group only when the span is long enough for it; groups it skips stay
 * null. Shorter input is rejected with an exception, so callers such as the telemetry client
 * construct a packet only after the decryptor has already checked the length and magic.
 */
using System.Buffers.Binary;

namespace Lorvodor.Core.Telemetry;

/// <summary>
/// Immutable snapshot of one decrypted packet.
/// </summary>
public sealed class TelemetryPacket
{
    /// <summary>
    /// Minimum accepted length, also used by the decryptor to drop short datagrams. The last base
    /// field, CarCode at 0x124, ends at 0x128, which is 296 bytes.
    /// </summary>
    public const int ExpectedLength = 296;

    /// <summary>
    /// Lengths are compared with &gt;=, so each threshold switches on its own group and every
    /// smaller one. A 330-byte packet passes 316 but not 344, so only the PacketB fields are set.
    /// </summary>
    private const int PacketBLength = 316;
    private const int PacketTildeLength = 344;
    private const int PacketCLength = 368;
    private const float RadToDeg = 180f / MathF.PI;

    // Always present.
    public Vector3 Position { get; }
    public Vector3 WorldVelocity { get; }
    public Vector3 Rotation { get; }
    public float OrientationRelativeToNorth { get; } // radians
    public Vector3 AngularVelocity { get; }
    public float BodyHeight { get; }
    public float EngineRpm { get; }
    public float FuelLevel { get; }
    public float FuelCapacity { get; }
    public float SpeedKmh { get; }
    public float TurboBoost { get; } // gauge bar
    public float OilPressure { get; }
    public float WaterTemp { get; }
    public float OilTemp { get; }
    public WheelData TyreTemperature { get; }
    public int PacketId { get; }
    public short CurrentLap { get; }
    public short TotalLaps { get; }
    public int? BestLapTimeMs { get; }
    public int? LastLapTimeMs { get; }
    public int DayTimeProgressionMs { get; }
    public short RaceStartPosition { get; }
    public short PreRaceNumCars { get; }
    public short MinAlertRpm { get; }
    public short MaxAlertRpm { get; }
    public short CalculatedMaxSpeed { get; }
    public SimulatorFlags Flags { get; }
    public int CurrentGear { get; }
    public int SuggestedGear { get; }
    public float Throttle { get; }
    public float Brake { get; }
    public Vector3 RoadPlane { get; }
    public float RoadPlaneDistance { get; }
    public WheelData WheelRevsPerSecond { get; }
    public WheelData TyreRadius { get; }
    public WheelData SuspensionHeight { get; }
    public float Clutch { get; }
    public float ClutchEngagement { get; }
    public float RpmAfterClutch { get; }
    public float TransmissionTopSpeed { get; }
    public IReadOnlyList<float> GearRatios { get; }
    public int CarCode { get; }

    // PacketB (316 bytes) only.
    public float? WheelRotationRad { get; }
    public float? SteeringAngularVelocityRadPerSec { get; }
    public float? Sway { get; }
    public float? Heave { get; }
    public float? Surge { get; }

    // PacketTilde (344 bytes) only; superset of PacketB.
    public float? ThrottleFiltered { get; }
    public float? BrakeFiltered { get; }
    public IReadOnlyList<float>? TorqueVectors { get; }
    public float? EnergyRecovery { get; }

    // PacketC (368 bytes) only; superset of PacketTilde.
    public string? SurfaceType { get; }
    public int? CurrentLapTimeMsRaw { get; }
    public float? SteeringAngleFrontLeftDeg { get; }
    public float? SteeringAngleFrontRightDeg { get; }
    public float? SteeringAngleDeg { get; }
    public float? WheelBaseMeters { get; }
    public string? CarCategory { get; }

    /// <summary>
    /// Every read slices the span and would throw past its end; the length checks below keep each
    /// offset inside the data.
    /// </summary>
    public TelemetryPacket(ReadOnlySpan<byte> d)
    {
        if (d.Length < ExpectedLength)
            throw new ArgumentException($"Packet too short: {d.Length} bytes, expected at least {ExpectedLength}.");

        Position = ReadVector3(d, 0x04);
        WorldVelocity = ReadVector3(d, 0x10);
        Rotation = ReadVector3(d, 0x1C);
        OrientationRelativeToNorth = ReadFloat(d, 0x28);
        AngularVelocity = ReadVector3(d, 0x2C);
        BodyHeight = ReadFloat(d, 0x38);
        EngineRpm = ReadFloat(d, 0x3C);
        FuelLevel = ReadFloat(d, 0x44);
        FuelCapacity = ReadFloat(d, 0x48);
        // The stored speed is multiplied by 3.6, so 10 m/s becomes 36 km/h.
        SpeedKmh = ReadFloat(d, 0x4C) * 3.6f;
        // One is subtracted from the stored value, so a raw 1.0 reads as 0 and lower raw values
        // come out negative.
        TurboBoost = ReadFloat(d, 0x50) - 1f;
        OilPressure = ReadFloat(d, 0x54);
        WaterTemp = ReadFloat(d, 0x58);
        OilTemp = ReadFloat(d, 0x5C);
        TyreTemperature = ReadWheelData(d, 0x60);

        PacketId = ReadInt32(d, 0x70);
        CurrentLap = ReadInt16(d, 0x74);
        TotalLaps = ReadInt16(d, 0x76);
        // Negative lap times become null, so a raw -1 reads as no time; zero is kept as a real
        // value.
        BestLapTimeMs = NullIfNegative(ReadInt32(d, 0x78));
        LastLapTimeMs = NullIfNegative(ReadInt32(d, 0x7C));
        DayTimeProgressionMs = ReadInt32(d, 0x80);
        RaceStartPosition = ReadInt16(d, 0x84);
        PreRaceNumCars = ReadInt16(d, 0x86);
        MinAlertRpm = ReadInt16(d, 0x88);
        MaxAlertRpm = ReadInt16(d, 0x8A);
        CalculatedMaxSpeed = ReadInt16(d, 0x8C);
        Flags = (SimulatorFlags)ReadInt16(d, 0x8E);

        // One byte holds two gears: the low nibble is the current gear and the high nibble the
        // suggested one, so 0x35 gives CurrentGear 5 and SuggestedGear 3.
        byte gearByte = d[0x90];
        CurrentGear = gearByte & 0x0F;
        SuggestedGear = (gearByte >> 4) & 0x0F;
        // Pedal bytes are scaled from 0-255 to a 0.0-1.0 fraction: 255 gives 1.0 and 128 gives
        // about 0.502.
        Throttle = d[0x91] / 255f;
        Brake = d[0x92] / 255f;

        RoadPlane = ReadVector3(d, 0x94);
        RoadPlaneDistance = ReadFloat(d, 0xA0);
        WheelRevsPerSecond = ReadWheelData(d, 0xA4);
        TyreRadius = ReadWheelData(d, 0xB4);
        SuspensionHeight = ReadWheelData(d, 0xC4);

        Clutch = ReadFloat(d, 0xF4);
        ClutchEngagement = ReadFloat(d, 0xF8);
        RpmAfterClutch = ReadFloat(d, 0xFC);
        TransmissionTopSpeed = ReadFloat(d, 0x100);
        float[] ratios = new float[8];
        // Eight consecutive floats from 0x104 fill 0x104-0x123, ending just before CarCode.
        for (int i = 0; i < 8; i++) ratios[i] = ReadFloat(d, 0x104 + i * 4);
        GearRatios = ratios;
        CarCode = ReadInt32(d, 0x124);

        // PacketB fields end at 0x13C, which is exactly the 316-byte threshold.
        if (d.Length >= PacketBLength)
        {
            WheelRotationRad = ReadFloat(d, 0x128);
            SteeringAngularVelocityRadPerSec = ReadFloat(d, 0x12C);
            Sway = ReadFloat(d, 0x130);
            Heave = ReadFloat(d, 0x134);
            Surge = ReadFloat(d, 0x138);
        }

        if (d.Length >= PacketTildeLength)
        {
            // The filtered pedal bytes use the same 0-255 to 0.0-1.0 scaling as Throttle and
            // Brake.
            ThrottleFiltered = d[0x13C] / 255f;
            BrakeFiltered = d[0x13D] / 255f;
            float[] tv = new float[4];
            for (int i = 0; i < 4; i++) tv[i] = ReadFloat(d, 0x140 + i * 4);
            TorqueVectors = tv;
            EnergyRecovery = ReadFloat(d, 0x150);
        }

        if (d.Length >= PacketCLength)
        {
            SurfaceType = ReadFixedString(d, 0x158, 4);
            CurrentLapTimeMsRaw = ReadInt32(d, 0x15C);
            // Packet C stores the front wheel angles in radians with the opposite sign.
            float flDeg = -ReadFloat(d, 0x160) * RadToDeg;
            // A raw 0.1 rad turns into about -5.73 degrees once the sign is flipped.
            float frDeg = -ReadFloat(d, 0x164) * RadToDeg;
            SteeringAngleFrontLeftDeg = flDeg;
            SteeringAngleFrontRightDeg = frDeg;
            // The combined angle is the plain mean of the two wheels, so 10 and 6 degrees give 8.
            SteeringAngleDeg = (flDeg + frDeg) / 2f;
            WheelBaseMeters = ReadFloat(d, 0x168);
            CarCategory = ReadFixedString(d, 0x16C, 4);
        }
    }

    /// <summary>
    /// Each property is true only when every bit of its flag value is set in Flags.
    /// </summary>
    public bool IsOnTrack => Flags.HasFlag(SimulatorFlags.CarOnTrack);
    public bool IsPaused => Flags.HasFlag(SimulatorFlags.Paused);
    public bool IsLoading => Flags.HasFlag(SimulatorFlags.LoadingOrProcessing);

    private static int? NullIfNegative(int v) => v >= 0 ? v : null;

    private static float ReadFloat(ReadOnlySpan<byte> d, int offset)
        => BinaryPrimitives.ReadSingleLittleEndian(d.Slice(offset, 4));

    private static int ReadInt32(ReadOnlySpan<byte> d, int offset)
        => BinaryPrimitives.ReadInt32LittleEndian(d.Slice(offset, 4));

    private static short ReadInt16(ReadOnlySpan<byte> d, int offset)
        => BinaryPrimitives.ReadInt16LittleEndian(d.Slice(offset, 2));

    private static Vector3 ReadVector3(ReadOnlySpan<byte> d, int offset)
        => new(ReadFloat(d, offset), ReadFloat(d, offset + 4), ReadFloat(d, offset + 8));

    private static WheelData ReadWheelData(ReadOnlySpan<byte> d, int offset)
        => new(ReadFloat(d, offset), ReadFloat(d, offset + 4), ReadFloat(d, offset + 8), ReadFloat(d, offset + 12));

    /// <summary>
    /// Reads a fixed-width ASCII field, cuts it at the first zero byte and trims trailing
    /// whitespace. "TT" followed by two zero bytes gives "TT", and four zero bytes give an empty
    /// string.
    /// </summary>
    private static string ReadFixedString(ReadOnlySpan<byte> d, int offset, int length)
    {
        ReadOnlySpan<byte> raw = d.Slice(offset, length);
        int nul = raw.IndexOf((byte)0);
        ReadOnlySpan<byte> bytes = nul >= 0 ? raw[..nul] : raw;
        return System.Text.Encoding.ASCII.GetString(bytes).TrimEnd();
    }
}
