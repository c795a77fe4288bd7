using System.Buffers.Binary;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Lorvodor.Core.Telemetry;

/// <summary>
/// Decrypts GT7 Simulator Interface packets. Pure stateless function per packet,
/// never touches the network — safe to unit-test with golden byte vectors.
/// </summary>
public sealed class TelemetryDecryptor
{
    // keystream key, the first 32 bytes of the key string, ASCII
    private static readonly byte[] KeyBytes = Encoding.ASCII
        .GetBytes("Simulator Interface Packet GT7 ver 0.0")[..32];

    private const int MagicG7S0 = 0x47375330; // "0S7G" as little-endian int

    /// <returns>true if the decrypted payload starts with magic "G7S0"</returns>
    public bool TryDecrypt(ReadOnlySpan<byte> raw, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        if (raw.Length < TelemetryPacket.ExpectedLength) return false;

        // The nonce travels in the clear at 0x40 and seeds both IV halves; the keystream from 0x40
        // on still runs over those bytes.
        int key = BinaryPrimitives.ReadInt32LittleEndian(raw[0x40..]);
        // Example: key 0x00000001 gives IV first half 0xDEADBEEE.
        int iv1 = key ^ unchecked((int)0xDEADBEEF);

        Span<byte> iv = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(iv[..4], iv1);
        BinaryPrimitives.WriteInt32LittleEndian(iv[4..], key);

        var salsa = new Salsa20Engine();
        salsa.Init(false, new ParametersWithIV(new KeyParameter(KeyBytes), iv.ToArray()));

        // The whole datagram is decrypted, so trailing bytes of the longer layouts come out as
        // well.
        var output = new byte[raw.Length];
        salsa.ProcessBytes(raw.ToArray(), 0, raw.Length, output, 0);

        // The wrong key or IV produces random bytes, so a magic match is the only test that the
        // packet really decrypted.
        if (BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(0, 4)) != MagicG7S0)
            return false;

        plaintext = output;
        return true;
    }
}
