/*
 * Each packet here makes a round trip: TelemetryPacketWriter encodes a SimulatedFrame with a seed,
 * TelemetryDecryptor turns it back into plaintext, and TelemetryPacket parses it. Cutting that
 * plaintext shorter checks that each smaller layout keeps only its own fields. The simulator tests
 * start Gt7Simulator on a loopback heartbeat port and send one-byte heartbeats from a UdpClient.
 * They decrypt every reply until a given lap number is reached, then cancel the simulator and
 * await its run before asserting.
 */
using System.Net;
using System.Net.Sockets;
using Lorvodor.Core.Telemetry;

namespace Lorvodor.Tests;

public sealed class TelemetryPacketTests
{
    /// <summary>
    /// Encodes with seed 42 and fails the test at once if decryption fails, so every caller gets
    /// valid plaintext.
    /// </summary>
    private static byte[] Plain(SimulatedFrame frame)
    {
        Assert.True(new TelemetryDecryptor().TryDecrypt(TelemetryPacketWriter.Encode(frame, 42), out var plain));
        return plain;
    }

    // Job 15: a written packet decrypts and reads back, in each of the four layouts.
    [Fact]
    public void WrittenPacketsReadBackInEveryLayout()
    {
        var plain = Plain(new SimulatedFrame
        {
            PacketId = 77, PosX = 1.5f, PosY = 10, PosZ = -3, SpeedMetersPerSecond = 50, EngineRpm = 6500,
            CurrentLap = 3, LastLapTimeMs = 61000, BestLapTimeMs = null, Gear = 4, Throttle = 1, Brake = 0,
            CarCode = 3412, TyreTemps = [80, 81, 82, 83], SurfaceType = "TTGS", SteeringAngleDeg = 10,
            MinAlertRpm = 7000, MaxAlertRpm = 7800, FuelLevel = 40, FuelCapacity = 60,
        });
        // A full-length result means every field below has somewhere to be read from.
        Assert.Equal(TelemetryPacketWriter.Length, plain.Length);

        var full = new TelemetryPacket(plain);
        Assert.Equal((1.5f, 10f, -3f), (full.Position.X, full.Position.Y, full.Position.Z));
        // 50 m/s times 3.6 gives 180 km/h, compared to three decimal places.
        Assert.Equal(180f, full.SpeedKmh, 3);
        Assert.Equal((77, 3, 61000, (int?)null, 4, 3412), (full.PacketId, (int)full.CurrentLap, full.LastLapTimeMs!.Value, full.BestLapTimeMs, full.CurrentGear, full.CarCode));
        Assert.Equal((1f, 0f, 40f, 60f), (full.Throttle, full.Brake, full.FuelLevel, full.FuelCapacity));
        Assert.Equal((80f, 83f), (full.TyreTemperature.FrontLeft, full.TyreTemperature.RearRight));
        Assert.True(full.IsOnTrack && !full.IsPaused && !full.IsLoading);
        Assert.Equal("TTGS", full.SurfaceType);
        Assert.Equal(10f, full.SteeringAngleDeg!.Value, 3);

        // At 344 bytes the surface type is gone but torque vectors remain.
        var tilde = new TelemetryPacket(plain.AsSpan(0, 344));
        Assert.Null(tilde.SurfaceType);
        Assert.NotNull(tilde.TorqueVectors);
        // At 316 bytes torque vectors are gone but sway remains.
        var b = new TelemetryPacket(plain.AsSpan(0, 316));
        Assert.Null(b.TorqueVectors);
        Assert.NotNull(b.Sway);
        // At 296 bytes sway is gone, yet the car code is still read.
        var a = new TelemetryPacket(plain.AsSpan(0, 296));
        Assert.Null(a.Sway);
        Assert.Equal(3412, a.CarCode);
        // 295 bytes, one short of the smallest layout, is refused by the constructor.
        Assert.Throws<ArgumentException>(() => new TelemetryPacket(plain.AsSpan(0, 295)));
    }

    [Fact]
    public void DecryptorRefusesShortAndForeignPackets()
    {
        var bytes = TelemetryPacketWriter.Encode(new SimulatedFrame(), 5);
        var decryptor = new TelemetryDecryptor();
        // The decryptor refuses the same 295-byte length before looking at the content.
        Assert.False(decryptor.TryDecrypt(bytes.AsSpan(0, 295), out _));
        bytes[64] ^= 1;   // another nonce: the magic no longer comes out
        Assert.False(decryptor.TryDecrypt(bytes, out var plain));
        // On failure the out buffer is empty rather than null.
        Assert.Empty(plain);
    }
}

public sealed class SimulatorTests
{
    // Job 16: the simulator answers a heartbeat with a driven lap of telemetry.
    [Fact]
    public async Task SimulatorStreamsDrivenLapsToWhoeverSendsAHeartbeat()
    {
        const int heartbeatPort = 47739;   // not GT7's, so this can run beside the port tests
        using var stop = new CancellationTokenSource();
        // The test gets 20 seconds to see lap 2. If it runs out, ReceiveAsync throws and the test
        // fails.
        var simulator = new Gt7Simulator(new Gt7SimulatorOptions { HeartbeatPort = heartbeatPort, Driving = true, TimeScale = 25 });
        var simulation = simulator.RunAsync(stop.Token);
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Room for a whole lap: a simulator that stalls catches up in one burst, and a small buffer drops its corners.
        listener.Client.ReceiveBufferSize = 1 << 22;
        // One byte from the listener's own port is the only heartbeat sent, so all replies must go
        // back to that port.
        await listener.SendAsync(new byte[] { (byte)'A' }, 1, new IPEndPoint(IPAddress.Loopback, heartbeatPort));

        var decryptor = new TelemetryDecryptor();
        var packets = new List<TelemetryPacket>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The loop stops at the first packet of lap 2. That packet is the one carrying lap 1's
        // time.
        while (packets.Count == 0 || packets[^1].CurrentLap < 2)
        {
            var received = await listener.ReceiveAsync(timeout.Token);
            Assert.True(decryptor.TryDecrypt(received.Buffer, out var plain));
            packets.Add(new TelemetryPacket(plain));
        }
        // Awaiting the run makes the test wait for the simulator to stop before it asserts.
        stop.Cancel();
        await simulation;

        Assert.Equal(1, packets[0].CurrentLap);
        // Every packet must lie within a metre of the 300 m radius.
        Assert.All(packets, p => Assert.InRange(Math.Sqrt(p.Position.X * p.Position.X + p.Position.Z * p.Position.Z), 299, 301));
        Assert.Contains(packets, p => p.Brake > 0.5f);
        Assert.Contains(packets, p => p.Throttle == 1f);
        // A driven lap has to use at least three different gears.
        Assert.True(packets.Select(p => p.CurrentGear).Distinct().Count() >= 3);
        Assert.True(packets[^1].FuelLevel < packets[0].FuelLevel);
        Assert.InRange(packets[^1].LastLapTimeMs!.Value, 30000, 70000);
        Assert.Equal(1, simulator.LapsCompleted);
    }

    // A listener that goes quiet past the timeout and comes back finds the lap clock where it left it.
    [Fact]
    public async Task LapClockCarriesOnAfterTheHeartbeatTimesOut()
    {
        const int heartbeatPort = 47749;
        using var stop = new CancellationTokenSource();
        // Driving is not set here. The 200 ms timeout is far shorter than the 600 ms gap made
        // below.
        var simulator = new Gt7Simulator(new Gt7SimulatorOptions
        {
            HeartbeatPort = heartbeatPort, TimeScale = 25, HeartbeatTimeout = TimeSpan.FromMilliseconds(200),
        });
        var simulation = simulator.RunAsync(stop.Token);
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var console = new IPEndPoint(IPAddress.Loopback, heartbeatPort);
        var decryptor = new TelemetryDecryptor();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Heartbeats go out every 50 ms in the background only while this loop waits for the given
        // lap. They stop and are awaited before the packets are returned.
        async Task<List<TelemetryPacket>> ReceiveUntilLap(int lap)
        {
            using var quiet = new CancellationTokenSource();
            var heartbeats = Task.Run(async () =>
            {
                while (!quiet.IsCancellationRequested)
                {
                    await listener.SendAsync(new byte[] { (byte)'A' }, 1, console);
                    await Task.Delay(50);
                }
            });
            var packets = new List<TelemetryPacket>();
            while (packets.Count == 0 || packets[^1].CurrentLap < lap)
            {
                var received = await listener.ReceiveAsync(timeout.Token);
                Assert.True(decryptor.TryDecrypt(received.Buffer, out var plain));
                packets.Add(new TelemetryPacket(plain));
            }
            quiet.Cancel();
            await heartbeats;
            return packets;
        }

        await ReceiveUntilLap(2);
        // The silence outlasts the heartbeat timeout, so the simulator stops sending.
        await Task.Delay(600);
        IPEndPoint? from = null;
        while (listener.Available > 0) listener.Receive(ref from);
        var afterGap = await ReceiveUntilLap(3);
        stop.Cancel();
        await simulation;

        // No packet after the gap may show a negative lap time.
        Assert.All(afterGap, p => Assert.True(p.CurrentLapTimeMsRaw >= 0, $"lap time {p.CurrentLapTimeMsRaw}"));
        // A missing time turns into 0 and fails the range check.
        Assert.InRange(afterGap[^1].LastLapTimeMs ?? 0, 60000, 62000);
    }
}
