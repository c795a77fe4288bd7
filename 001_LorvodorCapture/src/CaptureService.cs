/*
 * Runs a telemetry client for the address stored under the IP setting, counts packets and feeds
 * each one to the live dashboard and the session recorder. Every start or stop of the client goes
 * through _clientGate, which is shared by host start and stop, reconnect, discovery and the bind
 * retry. A one-second tick loop, started by StartAsync and cancelled by StopAsync, works out the
 * packet rate and retries a bind that failed. Fields read by GetStatus are written under _lock, so
 * a status snapshot sees consistent values.
 */
using System.Net.Sockets;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Live;
using Lorvodor.Core.Telemetry;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lorvodor.Capture;

public sealed class CaptureService : IHostedService, IDisposable
{
    /// <summary>
    /// A failed bind sets the counter to 5, and each tick with no client decrements it: 4, 3, 2, 1,
    /// then 0 on the fifth tick, which is when a retry is attempted.
    /// </summary>
    private const int BindRetryTicks = 5;            // one bind retry every 5 s at the 1 s tick
    private int _ticksUntilBindRetry;
    /// <summary>
    /// Set on the first bind failure and cleared on the next success, so the warning is logged once
    /// per failing streak and the recovery once.
    /// </summary>
    private bool _bindFailing;

    private const string IpSettingKey = "playstation_ip";
    private const string DefaultIp = "192.168.0.14";

    private readonly TelemetryDatabase _db;
    private readonly ILogger<CaptureService> _logger;
    /// <summary>
    /// Guards _lastPacketAt, _lastPacket and _packetsPerSecond between the packet handler, the tick
    /// and GetStatus.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds one permit, so only one caller at a time can replace or tear down _client.
    /// </summary>
    private readonly SemaphoreSlim _clientGate = new(1, 1);
    /// <summary>
    /// Set under the gate in StopAsync; RetryBindIfNeeded checks it so that no client is started
    /// after shutdown.
    /// </summary>
    private bool _stopped;
    private Gt7TelemetryClient? _client;
    private string _currentIp = DefaultIp;
    private DateTimeOffset _lastPacketAt = DateTimeOffset.MinValue;
    private long _totalPackets;
    private long _decryptFailures;
    private long _packetsAtLastTick;
    private double _packetsPerSecond;
    private TelemetryPacket? _lastPacket;
    private CancellationTokenSource? _tickCts;

    public LiveDashboard Live { get; } = new();

    public CaptureService(TelemetryDatabase db, SessionRecorder recorder, ILogger<CaptureService> logger)
    {
        _db = db;
        Recorder = recorder;
        _logger = logger;

        Recorder.Error += (message, ex) => _logger.LogError(ex, "{Message}", message);
    }

    public SessionRecorder Recorder { get; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A stored address takes precedence over the built-in default.
        var ip = _db.GetSetting(IpSettingKey) ?? DefaultIp;
        // Past the gate, same reason as ReconnectAsync / DiscoverAndConnectAsync.
        await _clientGate.WaitAsync(cancellationToken);
        try { StartClient(ip); }
        finally { _clientGate.Release(); }
        _tickCts = new CancellationTokenSource();
        // Fire-and-forget; the loop exits quietly when _tickCts is cancelled.
        _ = TickLoop(_tickCts.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling the tick first ends the packet-rate updates and the bind retries.
        _tickCts?.Cancel();
        // Stop retrying before the flush: a bind retry after this point would
        // start a fresh client under a stopped service.
        await _clientGate.WaitAsync(cancellationToken);
        try
        {
            _stopped = true;
            StopClient();
        }
        finally
        {
            _clientGate.Release();
        }
        try
        {
            // The client is already stopped and its handler detached, so the recorder gets no new
            // packets while it flushes; a cancelled token becomes a warning and does not throw.
            await Recorder.FlushAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Shutdown timed out before every queued recording write reached SQLite");
        }
    }

    public async Task<string> ReconnectAsync(string newIp)
    {
        await _clientGate.WaitAsync();
        try
        {
            StopClient();
            // The new address is saved even if the bind then fails, because StartClient swallows
            // the SocketException and the tick keeps retrying with newIp.
            _db.SetSetting(IpSettingKey, newIp);
            StartClient(newIp);
            return newIp;
        }
        finally { _clientGate.Release(); }
    }

    public async Task<DiscoveryResult> DiscoverAndConnectAsync()
    {
        // Take the gate before StopClient, not after: the 1 s tick fires
        // RetryBindIfNeeded into the same wait, and in that hole it would see
        // _client still null and rebind the previous IP on top of us.
        await _clientGate.WaitAsync();
        try
        {
            var previousIp = _currentIp;
            StopClient();                           // the scan needs the port to itself
            // If Find throws, this NoReply value is still in place, so the finally rebinds
            // previousIp before the exception leaves the method.
            var result = new DiscoveryResult(DiscoveryOutcome.NoReply);
            try
            {
                result = await Task.Run(() => PlayStationDiscovery.Find(previousIp));
            }
            finally
            {
                // Rebind whether or not the scan found anything.
                StartClient(result.Ip ?? previousIp);
            }
            // The setting changes only when the scan found an address.
            if (result.Ip is not null) _db.SetSetting(IpSettingKey, result.Ip);
            return result;
        }
        finally { _clientGate.Release(); }
    }

    public ConnectionStatus GetStatus()
    {
        lock (_lock)
        {
            return new ConnectionStatus
            {
                PlayStationIp = _currentIp,
                Connected = _lastPacketAt != DateTimeOffset.MinValue
                    && DateTimeOffset.Now - _lastPacketAt < TimeSpan.FromSeconds(3),
                PacketsPerSecond = _packetsPerSecond,
                TotalPackets = _totalPackets,
                DecryptFailures = _decryptFailures,
                Recording = Recorder.GetStatus(),
                LastPacket = _lastPacket
            };
        }
    }

    private void StartClient(string ip)
    {
        // Set before the bind attempt so that a later retry reuses this address even when this
        // attempt fails.
        _currentIp = ip;
        var client = new Gt7TelemetryClient(new Gt7TelemetryClientOptions { PlayStationIp = ip });

        client.PacketReceived += OnPacketReceived;
        // Incremented with Interlocked because it is raised from the client and read in GetStatus.
        client.DecryptFailure += _ => Interlocked.Increment(ref _decryptFailures);
        client.Error += (message, ex) => _logger.LogError(ex, "{Message}", message);

        // Only a SocketException is absorbed here; any other exception from Start propagates to
        // the caller, which still holds the gate.
        try { client.Start(); }
        catch (SocketException ex)
        {
            // Losing the port must not kill the service: the tick retries the bind.
            client.PacketReceived -= OnPacketReceived;
            client.Dispose();
            _ticksUntilBindRetry = BindRetryTicks;
            if (!_bindFailing)
            {
                _bindFailing = true;
                _logger.LogWarning(ex, "Could not bind the GT7 telemetry UDP port (in use by another program?); retrying every {Seconds} s",
                    BindRetryTicks);
            }
            return;
        }

        if (_bindFailing)
        {
            _bindFailing = false;
            _logger.LogInformation("GT7 telemetry UDP port bound, listening for {Ip}", ip);
        }
        // Assigned only after a successful start, so a null _client means no bound client and is
        // the signal RetryBindIfNeeded waits for.
        _client = client;
    }

    // Runs on the 1 s tick under the gate, so it can't race a Start/Stop caller.
    private void RetryBindIfNeeded()
    {
        // The countdown runs only while there is no client. Wait(0) does not block: if another
        // caller holds the gate, this tick is skipped, and because the counter is already at zero
        // or below, the next tick tries again.
        if (_client is not null || --_ticksUntilBindRetry > 0 || !_clientGate.Wait(0))
            return;
        try
        {
            // Checked again under the gate, because a caller may have started a client or stopped
            // the service after the first check.
            if (_client is null && !_stopped) StartClient(_currentIp);
        }
        finally { _clientGate.Release(); }
    }

    private void StopClient()
    {
        if (_client is null) return;
        _client.PacketReceived -= OnPacketReceived;
        _client.Stop();
        _client.Dispose();
        _client = null;
    }

    /// <summary>
    /// Runs on the client's side. An exception from the live instruments is logged so that the
    /// recorder still receives the packet.
    /// </summary>
    internal void OnPacketReceived(TelemetryPacket packet)
    {
        Interlocked.Increment(ref _totalPackets);

        lock (_lock)
        {
            _lastPacketAt = DateTimeOffset.Now;
            _lastPacket = packet;
        }

        try { Live.OnPacket(packet); }
        catch (Exception ex) { _logger.LogError(ex, "Live instruments failed on a packet"); }

        Recorder.OnPacket(packet);
    }

    private async Task TickLoop(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                var total = Interlocked.Read(ref _totalPackets);
                lock (_lock)
                {
                    // With a total of 1200 now and 1150 at the last tick, the rate is 50 packets
                    // per second.
                    _packetsPerSecond = total - _packetsAtLastTick;
                }
                _packetsAtLastTick = total;
                RetryBindIfNeeded();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        StopClient();
    }
}
