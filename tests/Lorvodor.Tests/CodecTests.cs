/*
 * Checks LapFrameCodec's binary lap format in three ways. Encoded frames decode back field by
 * field together with their JSON extras, and the column projections read single fields. Validate
 * counts the frames, or throws InvalidDataException for truncated, foreign or wrong-version data.
 * Frames() gives three frames: the first has full extras, the second has none, and the third has
 * partial extras and no timestamp, so null handling is exercised too.
 */
using System.IO.Compression;
using System.Text.Json;
using Lorvodor.Core.Storage;

namespace Lorvodor.Tests;

public sealed class LapFrameCodecTests
{
    /// <summary>
    /// The same web-default options serialize the extras when the frames are built and read them
    /// back in the asserts.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static List<FrameRecord> Frames() =>
    [
        new()
        {
            PacketId = 10, TimestampMs = 1_700_000_000_123, DistanceMeters = 0.5, PosX = 1, PosY = 2, PosZ = 3,
            SpeedKmh = 120, Rpm = 6000, Throttle = 1, Brake = 0, Gear = 4, Clutch = 0, TyreTempFL = 80,
            TyreTempFR = 81, TyreTempRL = 82, TyreTempRR = 83, SteeringAngleDeg = -4.5f,
            ExtraJson = JsonSerializer.Serialize(new FrameExtraData
            {
                SurfaceType = "TTGG", Flags = 0x800, MinAlertRpm = 7000, GearRatios = [3.1f, 2.2f, 1.6f],
                TorqueVectors = [], BestLapTimeMs = 61000, WheelRevsFL = 40.5f,
            }, Web),
        },
        new() { PacketId = 11, TimestampMs = 1_700_000_000_140, DistanceMeters = 1.5, PosX = 4, PosZ = 6, Gear = 4 },
        new()
        {
            PacketId = 12, DistanceMeters = 2.5, PosX = 7, PosZ = 9, Gear = 5,
            ExtraJson = JsonSerializer.Serialize(new FrameExtraData { SurfaceType = "TTTT", GearRatios = [3.1f] }, Web),
        },
    ];

    // Job 19: what Encode writes, Decode gives back, extras, nulls and lists included.
    [Fact]
    public void FramesRoundTripWithTheirExtras()
    {
        var frames = Frames();
        // Decode takes the lap and session ids as arguments, and every decoded frame carries them.
        var decoded = LapFrameCodec.Decode(LapFrameCodec.Encode(frames), lapId: 5, sessionId: 9);

        Assert.Equal(3, decoded.Count);
        Assert.All(decoded, f => Assert.Equal((5L, 9L), (f.LapId, f.SessionId)));
        Assert.Equal(frames.Select(f => (f.PacketId, f.TimestampMs, f.DistanceMeters, f.PosX, f.PosZ, f.Gear, f.SteeringAngleDeg)),
            decoded.Select(f => (f.PacketId, f.TimestampMs, f.DistanceMeters, f.PosX, f.PosZ, f.Gear, f.SteeringAngleDeg)));
        // The first frame's extras come back as the very same JSON text.
        Assert.Equal(frames[0].ExtraJson, decoded[0].ExtraJson);
        // A frame without extras decodes to null, not to an empty object.
        Assert.Null(decoded[1].ExtraJson);
        var third = JsonSerializer.Deserialize<FrameExtraData>(decoded[2].ExtraJson!, Web)!;
        Assert.Equal([3.1f], third.GearRatios!);
        // The first frame set TorqueVectors to an empty list, but the third never set it, so its
        // value reads null.
        Assert.Null(third.TorqueVectors);
        // Validate returns the frame count.
        Assert.Equal(3, LapFrameCodec.Validate(LapFrameCodec.Encode(frames)));
    }

    [Fact]
    public void ProjectionsReadOnlyTheirColumns()
    {
        var bytes = LapFrameCodec.Encode(Frames());
        // DecodeTrackPoints yields each frame's packet id with its X and Z positions.
        Assert.Equal([(10, 1.0, 3.0), (11, 4.0, 6.0), (12, 7.0, 9.0)],
            LapFrameCodec.DecodeTrackPoints(bytes).Select(p => (p.PacketId, p.X, p.Z)));
        // The surface projection gives null for the frame that has no extras.
        Assert.Equal(["TTGG", null, "TTTT"], LapFrameCodec.DecodeSurfaceTypes(bytes));
        // An empty frame list encodes and decodes back to an empty list.
        Assert.Empty(LapFrameCodec.Decode(LapFrameCodec.Encode([]), 1, 1));
    }

    [Fact]
    public void ABrokenFileIsRefused()
    {
        using var raw = new MemoryStream();
        // Decompressing the encoded bytes gives the plain payload underneath.
        using (var gz = new GZipStream(new MemoryStream(LapFrameCodec.Encode(Frames())), CompressionMode.Decompress))
            gz.CopyTo(raw);
        var plain = raw.ToArray();
        Assert.Equal(3, LapFrameCodec.Validate(plain));   // the gzip layer is optional
        // Cutting 40 bytes off the end makes the data invalid.
        Assert.Throws<InvalidDataException>(() => LapFrameCodec.Validate(plain[..(plain.Length - 40)]));
        Assert.Throws<InvalidDataException>(() => LapFrameCodec.Validate("nope"u8.ToArray()));
        plain[4] = 9;   // another format version
        Assert.Throws<InvalidDataException>(() => LapFrameCodec.Validate(plain));
    }
}
