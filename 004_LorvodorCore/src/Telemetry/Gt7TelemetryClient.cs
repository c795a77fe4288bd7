using System.Net;
using System.Net.Sockets;

namespace Lorvodor.Core.Telemetry;

/// <summary>
/// Subscribes to a GT7 console over UDP and fires <see cref="PacketReceived"/>
/// per decrypted packet. Its only writes are the heartbeats that keep the
/// subscription alive.
/// </summary>
public sealed class Gt7TelemetryClient : IDisposable
{
    /// <summary>
    /// Only the receive thread mutates the client after Start; Stop flips _running and waits up to
    /// two seconds before closing the socket.
    /// </summary>
    private readonly Gt7TelemetryClientOptions _options;
    private readonly TelemetryDecryptor _decryptor = new();
    private UdpClient? _socket;
    private Thread? _receiveThread;
    private volatile bool _running;
    private int _packetCount;
    private readonly IPEndPoint _heartbeatEndpoint;
    // Caps how often the Error handler can run: a persistent fault repeats on
    // every pass of the receive loop.
    private static readonly TimeSpan ErrorReportInterval = TimeSpan.FromSeconds(10);
    private long _lastErrorReportAt;
    private int _suppressedErrors;

    public event Action<TelemetryPacket>? PacketReceived;
    public event Action<int>? DecryptFailure;
    public event Action<string, Exception>? Error;

    public Gt7TelemetryClient(Gt7TelemetryClientOptions options)
    {
        _options = options;
        _heartbeatEndpoint = new IPEndPoint(IPAddress.Parse(options.PlayStationIp), options.HeartbeatPort);
    }

    public bool IsRunning => _running;
    public int PacketCount => _packetCount;

    public void Start()
    {
        if (_running) return;

        // Binding the listen port throws SocketException if another socket holds it; the state
        // below is only set once the bind succeeds.
        _socket = new UdpClient(_options.ListenPort);
        // A one-second timeout makes Receive throw SocketException when idle, so the loop rechecks
        // _running and resends the heartbeat at least once a second.
        _socket.Client.ReceiveTimeout = 1000;
        _packetCount = 0;
        _running = true;

        // The console only streams after it hears a heartbeat, so one goes out before the first
        // Receive.
        SendHeartbeat();

        _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "Gt7TelemetryClient.Receive" };
        _receiveThread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Join is bounded; if the thread is still blocked in Receive, closing the socket below
        // makes it throw ObjectDisposedException and leave the loop.
        _receiveThread?.Join(TimeSpan.FromSeconds(2));
        _socket?.Close();
        _socket?.Dispose();
        _socket = null;
    }

    private void ReceiveLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);

        while (_running)
        {
            try
            {
                byte[] raw = _socket!.Receive(ref remote);
                // The count is also the heartbeat cadence: with HeartbeatEveryNPackets = 100,
                // packets 100, 200, 300 each trigger a send. A zero setting would throw
                // DivideByZeroException on every packet.
                _packetCount++;

                if (_packetCount % _options.HeartbeatEveryNPackets == 0)
                    SendHeartbeat();

                // A packet that fails to decrypt is still counted, so DecryptFailure reports its
                // position in the stream.
                if (_decryptor.TryDecrypt(raw, out var plaintext))
                    PacketReceived?.Invoke(new TelemetryPacket(plaintext));
                else
                    DecryptFailure?.Invoke(_packetCount);
            }
            catch (SocketException)
            {
                // timeout, re-kick the heartbeat so the port doesn't close
                if (_running) SendHeartbeat();
            }
            catch (ObjectDisposedException)
            {
                // Stop disposed the socket under a blocked Receive; that is the normal exit path.
                break;
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }
    }

    private void ReportError(Exception ex)
    {
        long now = Environment.TickCount64;
        // Zero means nothing has been reported yet, so the first error always reaches the handler.
        if (_lastErrorReportAt != 0 && now - _lastErrorReportAt < (long)ErrorReportInterval.TotalMilliseconds)
        {
            _suppressedErrors++;
            return;
        }
        string message = _suppressedErrors > 0
            ? $"Error handling a telemetry packet ({_suppressedErrors} more suppressed since the last report)"
            : "Error handling a telemetry packet";
        _lastErrorReportAt = now;
        _suppressedErrors = 0;

        // The handler runs on the receive thread, so any exception it throws is swallowed to keep
        // the loop alive.
        try { Error?.Invoke(message, ex); }
        catch { /* never let a faulty handler propagate into the receive thread */ }
    }

    private void SendHeartbeat()
    {
        // Stop can null the socket between checks; a heartbeat after that is skipped.
        if (_socket is null) return;
        try
        {
            byte[] msg = [(byte)_options.HeartbeatChar];
            _socket.Send(msg, msg.Length, _heartbeatEndpoint);
        }
        catch (SocketException)
        {
            // nothing to do here, the next packet will trigger another attempt
        }
    }

    public void Dispose() => Stop();
}
