namespace Lorvodor.Core.Telemetry;

public sealed class Gt7TelemetryClientOptions
{
    /// <summary>
    /// The console's IP address, as shown on its network settings screen
    /// </summary>
    public string PlayStationIp { get; set; } = "192.168.0.14";

    /// <summary>
    /// UDP port the console sends telemetry on
    /// </summary>
    public int ListenPort { get; set; } = 33740;

    /// <summary>
    /// UDP port we send heartbeats to the console on
    /// </summary>
    public int HeartbeatPort { get; set; } = 33739;

    /// <summary>
    /// How often to re-send the heartbeat once started, in packets received.
    /// </summary>
    public int HeartbeatEveryNPackets { get; set; } = 100;

    /// <summary>
    /// Character sent as the heartbeat payload.
    /// </summary>
    public char HeartbeatChar { get; set; } = 'C';
}
