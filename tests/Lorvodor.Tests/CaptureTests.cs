using Lorvodor.Capture;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvodor.Tests;

[Collection(Gt7Ports.Name)]
public sealed class ConsoleConnectionTests
{
    /// <summary>A CaptureService on its own database, its console the simulator on 127.0.0.1; all stopped afterwards.</summary>
    private static async Task OnSimulator(Func<CaptureService, TelemetryDatabase, Task> test)
    {
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        db.SetSetting("playstation_ip", "127.0.0.1");
        using var stop = new CancellationTokenSource();
        var simulation = new Gt7Simulator(new Gt7SimulatorOptions()).RunAsync(stop.Token);
        var service = new CaptureService(db, new SessionRecorder(db), NullLogger<CaptureService>.Instance);
        try
        {
            await test(service, db);
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
            service.Dispose();
            stop.Cancel();
            await simulation;
        }
    }

    /// <summary>
    /// Unlike TestApp.Until, this returns quietly at the deadline. Each caller asserts afterwards,
    /// so a timeout fails on the assertion that names what was missing.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(100);
    }

    // Job 7: the simulator on 127.0.0.1 streams to CaptureService, whose status says so.
    [Fact]
    public Task CaptureServiceConnectsToTheConsoleAtTheSavedIp() => OnSimulator(async (service, _) =>
    {
        await service.StartAsync(CancellationToken.None);
        await Until(() => service.GetStatus() is { Connected: true, PacketsPerSecond: > 0 }, 15);

        var status = service.GetStatus();
        Assert.Equal("127.0.0.1", status.PlayStationIp);
        Assert.True(status.Connected);
        // The range is a loose bound on the simulator's default packet rate.
        Assert.InRange(status.PacketsPerSecond, 20, 100);
        Assert.True(status.TotalPackets > 0);
        Assert.Equal(0, status.DecryptFailures);
        // 3412 is the simulated car, which the summary test names "Toyota GR86 RZ '21".
        Assert.Equal(3412, status.LastPacket!.CarCode);
    });

    [Fact]
    public Task ABusyPortIsRetriedAndATypedIpIsKept() => OnSimulator(async (service, db) =>
    {
        // Holding UDP port 33740 keeps the service from binding it, so for 1.5 s no packet is
        // counted.
        using (new System.Net.Sockets.UdpClient(33740))
        {
            await service.StartAsync(CancellationToken.None);
            await Task.Delay(1500);
            Assert.Equal(0, service.GetStatus().TotalPackets);
        }
        // Once the other program lets go, the next retry (every 5 s) binds and the data comes.
        await Until(() => service.GetStatus().Connected, 10);
        Assert.True(service.GetStatus().Connected);

        // ReconnectAsync returns the address it connects to and saves it as the playstation_ip
        // setting.
        Assert.Equal("127.0.0.1", await service.ReconnectAsync("127.0.0.1"));
        Assert.Equal("127.0.0.1", db.GetSetting("playstation_ip"));
    });
}

public sealed class RecordingTests
{
    // Job 9: packets through CaptureService into the recorder and the database.
    [Fact]
    public async Task RecordingDropsTheRollingStartAndUntimedLapsAndNumbersTheRest()
    {
        using var folder = new TempFolder();
        await using var host = folder.Host();
        host.StartRecording(new SessionSetup("Tsukuba", "Time Trial", "RM"));
        // Lap 1 is the rolling start, lap 3 has no valid time.
        foreach (var packet in Wire.Laps([95000, 90000, null, 88000]))
            host.Capture.OnPacketReceived(packet);
        host.StopRecording();
        await host.Recorder.FlushAsync();

        var db = new TelemetryDatabase(folder.Db);
        var session = Assert.Single(db.GetSessions());
        Assert.Equal(("Tsukuba", "Time Trial", "RM", 3412), (session.Name, session.GameMode, session.TyreCompound, session.CarCode));
        Assert.NotNull(session.EndedAt);
        var laps = db.GetLaps(session.Id);
        // Laps 2 and 4 survive with the game's own numbering; the gap left by lap 3 is not closed.
        Assert.Equal([(2, 2, 90000), (4, 4, 88000)], laps.Select(l => (l.LapNumber, l.GameLapNumber, l.LapTimeMs!.Value)));
        // 20 frames is what Wire.Laps sends for each lap.
        Assert.Equal(20, db.GetFrames(laps[0].Id).Count);
        // The last setup keeps mode and tyre but drops the name.
        Assert.Equal(new SessionSetup(null, "Time Trial", "RM"), host.LastSetup);
    }

    // Job 10: the summary of the last local session.
    [Fact]
    public async Task SummaryMarksTheBestLapAndTheDeltas()
    {
        using var folder = new TempFolder();
        await using var host = folder.Host();
        Assert.Null(host.GetSessionSummary());
        host.StartRecording(new SessionSetup("Tarde", "Sport", "SS"));
        foreach (var packet in Wire.Laps([95000, 91000, 89500, 90500]))
            host.Capture.OnPacketReceived(packet);
        await host.Recorder.FlushAsync();
        // After a flush, the summary is live while the recording runs.
        Assert.True(host.GetSessionSummary()!.IsLive);
        host.StopRecording();
        await host.Recorder.FlushAsync();

        var summary = host.GetSessionSummary()!;
        Assert.False(summary.IsLive);
        Assert.Equal(("Tarde", "Toyota GR86 RZ '21", "Sport", "SS"), (summary.Name, summary.CarName, summary.GameMode, summary.TyreCompound));
        // Lap 1 is dropped, so lap 3's 89500 is best. Lap 4 is 1000 ms slower and lap 2 1500 ms
        // slower, and the laps come newest first.
        Assert.Equal([(4, 1000, false), (3, 0, true), (2, 1500, false)],
            summary.Laps.Select(l => (l.LapNumber, l.DeltaToBestMs, l.IsBest)));
        Assert.Equal(89500, summary.Best!.LapTimeMs);
        // With no linked device, no lap is marked for upload.
        Assert.All(summary.Laps, l => Assert.Equal(LapUploadMark.NotLinked, l.Upload));
    }
}

public sealed class DataFolderTests
{
    // Job 1's folder move: the app's data folder under its old name is adopted once.
    [Fact]
    public void TheDataFolderMovesFromItsOldNameOnlyWhenTheNewOneIsMissing()
    {
        using var folder = new TempFolder();
        string Dir(string name) => Path.Combine(folder.Path, name);
        Directory.CreateDirectory(Dir("ValsaRix"));
        File.WriteAllText(Path.Combine(Dir("ValsaRix"), "capture.db"), "x");
        // The new folder is missing, so the old one is moved under the new name and the new path
        // is returned.
        Assert.Equal(Dir("Lorvodor"), DataFolderMigration.Adopt(Dir("ValsaRix"), Dir("Lorvodor")));
        Assert.True(File.Exists(Path.Combine(Dir("Lorvodor"), "capture.db")));
        Assert.False(Directory.Exists(Dir("ValsaRix")));

        Directory.CreateDirectory(Dir("ValsaRix"));
        // Both folders now exist: the new path is still returned, and the old folder is left where
        // it is.
        Assert.Equal(Dir("Lorvodor"), DataFolderMigration.Adopt(Dir("ValsaRix"), Dir("Lorvodor")));
        Assert.True(Directory.Exists(Dir("ValsaRix")));   // never merged into an existing folder
    }
}
