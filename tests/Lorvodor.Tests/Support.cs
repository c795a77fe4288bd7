using Lorvodor.Capture;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvodor.Tests;

/// <summary>
/// Tests that bind the GT7 ports (33739/33740), and the page tests, which share one test
/// dispatcher, run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Gt7Ports
{
    public const string Name = "GT7 ports";
}

/// <summary>A data folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorvodor-test-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string Db => System.IO.Path.Combine(Path, "capture.db");

    /// <summary>A CaptureHost as the app builds it, its console set to this machine.</summary>
    public CaptureHost Host(Uri? server = null, ICredentialStore? credentials = null)
    {
        new TelemetryDatabase(Db).SetSetting("playstation_ip", "127.0.0.1");
        return new CaptureHost(
            new CaptureOptions { DataDirectory = Path, ApiBaseUrl = server ?? new Uri("http://127.0.0.1:9/") },
            credentials ?? new InMemoryCredentialStore(), NullLoggerFactory.Instance);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class Wire
{
    /// <summary>A frame as it arrives: written, encrypted, decrypted and read back.</summary>
    public static TelemetryPacket Packet(SimulatedFrame frame, int seed = 7)
    {
        Assert.True(new TelemetryDecryptor().TryDecrypt(TelemetryPacketWriter.Encode(frame, seed), out var plain));
        return new TelemetryPacket(plain);
    }

    /// <summary>
    /// Drives laps around a 300 m circle, <paramref name="framesPerLap"/> packets a lap. Each lap's
    /// first packet reports the previous lap's time from <paramref name="lapTimes"/> (null: no valid
    /// time). The first lap starts half-way round, as a rolling start does.
    /// </summary>
    public static IEnumerable<TelemetryPacket> Laps(int?[] lapTimes, int framesPerLap = 20, int carCode = 3412)
    {
        var packetId = 1000;
        for (short lap = 1; lap <= lapTimes.Length + 1; lap++)
        {
            var from = lap == 1 ? framesPerLap / 2 : 0;
            for (var i = from; i < framesPerLap; i++)
            {
                var angle = 2 * Math.PI * i / framesPerLap;
                yield return Packet(new SimulatedFrame
                {
                    PacketId = packetId++,
                    PosX = (float)(300 * Math.Cos(angle)),
                    PosZ = (float)(300 * Math.Sin(angle)),
                    SpeedMetersPerSecond = 40,
                    CurrentLap = lap,
                    LastLapTimeMs = lap > 1 ? lapTimes[lap - 2] ?? -1 : null,
                    CarCode = carCode,
                    FuelLevel = 50 - lap,
                    Throttle = 1,
                });
            }
        }
    }
}
