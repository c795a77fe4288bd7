using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Lorvodor.Core.Telemetry;

/// <summary>
/// Builds the fixed 368-byte packet a listener expects, encrypted with Salsa20 under a key taken
/// from the first 32 ASCII bytes of a fixed phrase.
/// </summary>
public static class TelemetryPacketWriter
{
    public const int Length = 368;
    private const int MagicG7S0 = 0x47375330; // "G7S0"
    private static readonly byte[] KeyBytes = Encoding.ASCII
        .GetBytes("Simulator Interface Packet GT7 ver 0.0")[..32];

    public static byte[] Encode(SimulatedFrame f, int ivSeed)
    {
        var d = new byte[Length];
        void F(int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(at, 4), v);
        void I(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(at, 4), v);
        void S(int at, short v) => BinaryPrimitives.WriteInt16LittleEndian(d.AsSpan(at, 2), v);

        I(0, MagicG7S0);
        F(4, f.PosX); F(8, f.PosY); F(12, f.PosZ); F(60, f.EngineRpm);
        F(68, f.FuelLevel);
        F(72, f.FuelCapacity); F(76, f.SpeedMetersPerSecond); F(80, 1f);
        // Per-wheel temperatures win when present; with a null array all four slots get the single
        // TyreTemp.
        for (int i = 0; i < 4; i++) F(96 + i * 4, f.TyreTemps?[i] ?? f.TyreTemp);
        I(112, f.PacketId); S(116, f.CurrentLap); S(118, f.TotalLaps);
        S(134, f.PreRaceNumCars);
        S(136, f.MinAlertRpm);
        S(138, f.MaxAlertRpm);
        // A missing lap time goes out as -1.
        I(120, f.BestLapTimeMs ?? -1); I(124, f.LastLapTimeMs ?? -1);
        S(142, (short)f.Flags);
        // byte 144 (GT7 OffsetGear = 0x90): gear in the low nibble.
        d[144] = (byte)(f.Gear & 0x0F);
        // Pedal input is expected in 0..1; 0.5 gives 127, and anything outside is clamped to 0 or
        // 255.
        d[145] = (byte)Math.Clamp(f.Throttle * 255f, 0f, 255f);
        d[146] = (byte)Math.Clamp(f.Brake * 255f, 0f, 255f);
        // GT7 car catalogue code at 0x124 (ID).
        I(292, f.CarCode);
        // Surface ID at 0x158 (ASCII 4-byte string). Truncate / pad to
        // 4 chars so the on-wire layout stays fixed.
        Encoding.ASCII.GetBytes(f.SurfaceType.PadRight(4)[..4]).CopyTo(d, 344);
        // 348 — current lap timer in ms (i32).
        I(348, f.CurrentLapTimeMs);
        // Wheel steering angles — Lorvodor-internal extension (0x160 /
        // 0x164). No real-GT7 source for these bytes; the demo emitter
        // fills them with the same steering angle for both front axle
        // wheels.
        F(352, -f.SteeringAngleDeg * (float)Math.PI / 180f);
        // Degrees become negated radians, so 90 degrees writes about -1.5708.
        F(356, -f.SteeringAngleDeg * (float)Math.PI / 180f);
        // 360-363 — nominal clutch engagement point. GT7 doesn't
        // expose this in the telemetry packet, so the demo emitter
        // writes a fixed value.
        F(360, 2.6f);
        // encrypt the whole packet, then IV at 64
        var ivBytes = new byte[8];
        // Nonce is 8 bytes: seed XOR 0xDEADBEEF, then the seed itself, both little-endian; a
        // receiver rebuilds it from the seed alone.
        var iv0 = ivSeed ^ unchecked((int)0xDEADBEEF);
        BinaryPrimitives.WriteInt32LittleEndian(ivBytes.AsSpan(0, 4), iv0);
        BinaryPrimitives.WriteInt32LittleEndian(ivBytes.AsSpan(4, 4), ivSeed);
        var s = new Salsa20Engine();
        s.Init(true, new ParametersWithIV(new KeyParameter(KeyBytes), ivBytes));
        var outBuf = new byte[Length];
        s.ProcessBytes(d, 0, Length, outBuf, 0);
        // Written after encryption so the seed at offset 64 stays readable; receivers take it from
        // there to derive the nonce.
        BinaryPrimitives.WriteInt32LittleEndian(outBuf.AsSpan(64, 4), ivSeed);
        return outBuf;
    }
}
