// Records a short session from the project's own GT7 simulator on 127.0.0.1, the way the app does:
// a CaptureHost pointed at the console through the playstation_ip setting.
using Lorvodor.Capture;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;

var dataDir = Path.Combine(Path.GetTempPath(), "lorvodor-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(dataDir);
new TelemetryDatabase(Path.Combine(dataDir, "capture.db")).SetSetting("playstation_ip", "127.0.0.1");

using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));
var simulator = new Gt7Simulator(new Gt7SimulatorOptions { Driving = true, TimeScale = 8 });
var simulation = simulator.RunAsync(stop.Token);

await using var host = new CaptureHost(
    new CaptureOptions { DataDirectory = dataDir, ApiBaseUrl = new Uri("http://127.0.0.1:5080/") },
    new InMemoryCredentialStore(), NullLoggerFactory.Instance);
await host.StartAsync();

while (!host.Capture.GetStatus().Connected)
    await Task.Delay(200, stop.Token);
await Task.Delay(1200, stop.Token);   // one tick of the packet rate
var status = host.Capture.GetStatus();
Console.WriteLine($"PlayStation {status.PlayStationIp}: connected={status.Connected}, " +
                  $"{status.PacketsPerSecond:0} packets/s, car: {host.CarName(status.LastPacket!.CarCode)}");

host.StartRecording(new SessionSetup("Ejemplo en el simulador", "Time Trial", "RM"));
Console.WriteLine("Recording until two laps are saved…");
while (host.Recorder.GetStatus().LapsRecorded < 2)
    await Task.Delay(250, stop.Token);
host.StopRecording();
await host.Recorder.FlushAsync(stop.Token);

var summary = host.GetSessionSummary()!;
Console.WriteLine($"Session \"{summary.Name}\" ({summary.CarName}, {summary.GameMode}, {summary.TyreCompound}): {summary.Laps.Count} laps");
foreach (var lap in summary.Laps)
    Console.WriteLine($"  lap {lap.LapNumber}: {lap.LapTimeMs} ms, +{lap.DeltaToBestMs} ms{(lap.IsBest ? " (best)" : "")}, {lap.Upload}");
Console.WriteLine($"Best: {summary.Best?.LapTimeMs} ms");

var live = host.Capture.Live.Snapshot()!;
Console.WriteLine($"Live: gear {live.Gear}, {live.SpeedKmh:0} km/h, fuel {live.FuelLevel:0.0} L, " +
                  $"{live.FuelPerLap:0.00} L/lap, delta {(live.DeltaMs is { } d ? $"{d:+0;-0} ms" : "–")}");

stop.Cancel();
await simulation;
