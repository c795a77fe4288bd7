using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lorvodor.Core.Telemetry;

/// <summary>How a <see cref="PlayStationDiscovery.Probe"/> ended.</summary>
public enum DiscoveryOutcome
{
    /// <summary>Answered with a decryptable telemetry packet.</summary>
    Found,
    /// <summary>Served a full probe window and nothing answered.</summary>
    NoReply,
    /// <summary>The listen port could not be bound; the probe never ran.</summary>
    PortBusy,
    /// <summary>No addressable IPv4 interface exists, so nothing was probed at all.</summary>
    NoNetwork,
}

/// <param name="Ip">the dotted address that answered; <c>null</c> unless <see cref="DiscoveryOutcome.Found"/></param>
public sealed record DiscoveryResult(DiscoveryOutcome Outcome, string? Ip = null);

/// <summary>
/// Finds the console when the user hasn't pointed us at one: pings the hosts of the local
/// subnets with the start signal and accepts only a reply that decrypts as a telemetry packet.
/// </summary>
public static class PlayStationDiscovery
{
    /// <summary>
    /// The probe sends from the same port the client later listens on, so a reply reaches this
    /// socket.
    /// </summary>
    private const int ListenPort = 33740;
    private const int HeartbeatPort = 33739;

    /// <summary>1024 hosts max.</summary>
    private const int MaxHostsToScan = 1024;

    /// <param name="lastKnownIp">
    /// Tried before any subnet sweep and kept even when it falls outside the detected prefix.
    /// </param>
    /// <param name="listenWindow">
    /// How long to listen for a reply; defaults to <see cref="DefaultWindow"/>.
    /// </param>
    /// <param name="heartbeatChar">Which start signal ('A'/'B'/'C'), matching what the caller streams.</param>
    public static DiscoveryResult Find(string? lastKnownIp = null, TimeSpan? listenWindow = null, char heartbeatChar = 'C')
    {
        // Only IPv4 counts; an IPv6 or unparsable last address is dropped rather than probed.
        IPAddress? preferred = IPAddress.TryParse(lastKnownIp, out var p)
            && p.AddressFamily == AddressFamily.InterNetwork ? p : null;

        // The preferred address, when present, always sits first in the list, so a count of one
        // means no subnet host was added.
        var candidates = Candidates(LocalAddresses(), preferred);
        // Nothing but the last known address means no usable local network was found.
        if (candidates.Count == 0 || (candidates.Count == 1 && preferred is not null))
            return new DiscoveryResult(DiscoveryOutcome.NoNetwork);

        return Probe(candidates, ListenPort, HeartbeatPort, listenWindow ?? DefaultWindow, heartbeatChar);
    }

    /// <summary>
    /// How long to retry binding the listen port, separate from the probe window.
    /// </summary>
    private static readonly TimeSpan DefaultPortWait = TimeSpan.FromSeconds(2);

    /// <summary>Default listen window.</summary>
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Re-ping each host this often while listening, so a single lost datagram doesn't
    /// lose the console.
    /// </summary>
    private static readonly TimeSpan ResendEvery = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Pings every candidate from the listen port and keeps that one socket open for the
    /// whole window, returning the first sender whose datagram decrypts.
    ///
    /// Candidates are pinged serially through one socket, again every
    /// <see cref="ResendEvery"/> until the window ends.
    /// </summary>
    /// <param name="portWait">
    /// How long to retry binding the listen port before reporting
    /// <see cref="DiscoveryOutcome.PortBusy"/>; defaults to <see cref="DefaultPortWait"/>.
    /// </param>
    public static DiscoveryResult Probe(
        IReadOnlyList<IPAddress> candidates,
        int listenPort,
        int heartbeatPort,
        TimeSpan window,
        char heartbeatChar = 'C',
        TimeSpan? portWait = null)
    {
        // Binding fails while a running client holds the same port, which is reported as PortBusy
        // rather than NoReply.
        UdpClient? socket = Bind(listenPort, portWait ?? DefaultPortWait);
        if (socket is null)
            return new DiscoveryResult(DiscoveryOutcome.PortBusy);
        using var udp = socket;
        udp.Client.ReceiveTimeout = 150; // poll granularity for the deadline check below
        byte[] payload = [(byte)heartbeatChar];

        var decryptor = new TelemetryDecryptor();
        DateTime deadline = DateTime.UtcNow + window;
        // DateTime.MinValue is already past, so the first pass pings at once.
        DateTime nextPing = DateTime.MinValue; // first pass pings immediately
        var any = new IPEndPoint(IPAddress.Any, 0);

        // Each pass waits at most 150 ms in Receive, so the window is overshot by about that much
        // at worst.
        while (DateTime.UtcNow < deadline)
        {
            if (DateTime.UtcNow >= nextPing)
            {
                foreach (IPAddress candidate in candidates)
                    try { udp.Send(payload, payload.Length, new IPEndPoint(candidate, heartbeatPort)); }
                    catch (SocketException) { /* single host unreachable — never fatal to the sweep */ }
                // Measured after the sweep, so a slow sweep over 1022 hosts stretches the interval
                // instead of repinging back to back.
                nextPing = DateTime.UtcNow + ResendEvery;
            }

            try
            {
                byte[] datagram = udp.Receive(ref any);
                // Any other datagram on the port is ignored; only one that decrypts with the GT7
                // magic counts as the console.
                if (decryptor.TryDecrypt(datagram, out _)) // only ours can prove itself
                    return new DiscoveryResult(DiscoveryOutcome.Found, any.Address.ToString());
            }
            catch (SocketException) { /* timeout or benign ICMP reset — keep listening for the window */ }
        }
        return new DiscoveryResult(DiscoveryOutcome.NoReply);
    }

    /// <summary>
    /// Binds the listen port, retrying every 100 ms until <paramref name="wait"/> runs out,
    /// so a client that is just letting go of the port doesn't make it look busy.
    /// </summary>
    private static UdpClient? Bind(int port, TimeSpan wait)
    {
        // Even a zero wait tries once before giving up.
        DateTime deadline = DateTime.UtcNow + wait;
        while (true)
        {
            try { return new UdpClient(port); }
            catch (SocketException)
            {
                if (DateTime.UtcNow >= deadline) return null;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Every host in each local IPv4 subnet plus <paramref name="preferred"/>, deduplicated. <paramref name="preferred"/> leads so
    /// a still-correct address is pinged first.
    ///
    /// A missing mask, a /31 or /32, or a misreported mask is swept as a /24; subnets with
    /// more than <see cref="MaxHostsToScan"/> hosts are skipped. Loopback and link-local
    /// addresses and our own address are never pinged.
    /// </summary>
    public static List<IPAddress> Candidates(
        IEnumerable<(IPAddress Address, IPAddress? Mask)> locals,
        IPAddress? preferred = null)
    {
        var ordered = new List<IPAddress>();
        var seen = new HashSet<uint>();
        // The preferred address goes into the seen set first, so the sweep below never adds it a
        // second time.
        if (preferred is not null && seen.Add(ToUInt32(preferred)))
            ordered.Add(preferred);

        // Every address of this machine is left out, not only the one whose subnet is swept.
        var own = locals.Where(l => l.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(l => ToUInt32(l.Address)).ToHashSet();
        foreach (var (address, mask) in locals)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                IPAddress.IsLoopback(address) ||
                IsLinkLocal(address))
                continue;

            uint ip = ToUInt32(address);
            uint hostMask = mask is null ? 0u : ~ToUInt32(mask);
            if (hostMask <= 1 || hostMask == uint.MaxValue) hostMask = 255; // /31,/32,misreported
            // A /22 (0x3FF = 1023) still passes; a /21 (0x7FF) exceeds 1024 and the subnet is
            // skipped.
            if (hostMask > MaxHostsToScan) continue;

            uint network = ip & ~hostMask;
            // Starting at 1 and stopping below hostMask leaves out the network and broadcast
            // addresses: a /24 sweeps .1 to .254.
            for (uint host = 1; host < hostMask; host++)
            {
                uint candidate = network | host;
                if (own.Contains(candidate)) continue;
                if (seen.Add(candidate)) ordered.Add(FromUInt32(candidate));
            }
        }
        return ordered;
    }

    private static List<(IPAddress Address, IPAddress? Mask)> LocalAddresses()
    {
        var result = new List<(IPAddress, IPAddress?)>();
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    IPAddress? mask = null;
                    try { mask = unicast.IPv4Mask; }
                    catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException) { }

                    result.Add((unicast.Address, mask));
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or NotImplementedException) { }

        // Fall back to whichever address the OS would route out.
        if (result.Count == 0 && RoutedAddress() is { } routed) result.Add((routed, null));
        return result;
    }

    /// <summary>The source address the OS picks for an outbound packet, kept as a last resort
    /// when no interface could be enumerated.</summary>
    private static IPAddress? RoutedAddress()
    {
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing; it only makes the OS choose a route and a
            // local address.
            probe.Connect(new IPEndPoint(IPAddress.Parse("192.168.0.1"), HeartbeatPort));
            return (probe.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException) { return null; }
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        // Assumes a four-byte address; callers only pass IPv4.
        return b[0] == 169 && b[1] == 254; // 169.254.0.0/16 — never worth sweeping
    }

    private static uint ToUInt32(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static IPAddress FromUInt32(uint value) => new IPAddress(
    [
        (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value
    ]);
}
