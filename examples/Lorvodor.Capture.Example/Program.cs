// Records a short session from the project's own GT7 simulator on 127.0.0.1, the way the app does:
// a CaptureHost pointed at the console through the playstation_ip setting. Then it links the device
// to the cloud given as the first argument (the stand-in in stubs/CloudStandIn, by default on
// http://127.0.0.1:5080/) and uploads the session.
using Lorvodor.Capture;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;

var server = new Uri(args.FirstOrDefault() ?? "http://127.0.0.1:5080/");
var dataDir = Path.Combine(Path.GetTempPath(), "lorvodor-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(dataDir);
new TelemetryDatabase(Path.Combine(dataDir, "capture.db")).SetSetting("playstation_ip", "127.0.0.1");

using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));
var simulator = new Gt7Simulator(new Gt7SimulatorOptions { Driving = true, TimeScale = 8 });
var simulation = simulator.RunAsync(stop.Token);

await using var host = new CaptureHost(
    new CaptureOptions { DataDirectory = dataDir, ApiBaseUrl = server },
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

// Link this device: the code is approved on the web page the app opens, as the player would.
var link = await host.BeginLinkAsync();
Console.WriteLine($"Link code {link.Code[..4]}-{link.Code[4..]}, valid until {link.ExpiresAt:HH:mm:ss} UTC");
using (var web = new HttpClient())
    (await web.GetAsync(new Uri(server, "?vincular=" + link.Code), stop.Token)).EnsureSuccessStatusCode();
Console.WriteLine($"Linked: {await host.FinishLinkAsync(link, stop.Token)}");

while (host.GetSessionSummary() is not { } uploaded || uploaded.Laps.Any(l => l.Upload == LapUploadMark.Pending))
    await Task.Delay(250, stop.Token);
var upload = host.Uploader!.Status;
Console.WriteLine($"Upload: {upload.State}, {upload.PendingLaps} laps pending, last at {upload.LastUploadAt:HH:mm:ss}");
foreach (var lap in host.GetSessionSummary()!.Laps)
    Console.WriteLine($"  lap {lap.LapNumber}: {lap.Upload}");

stop.Cancel();
await simulation;
