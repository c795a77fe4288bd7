/*
 * Checks which IPv4 hosts PlayStationDiscovery.Candidates picks from (address, mask) pairs,
 * covering subnet size limits, odd masks and the preferred address. It also runs Probe on loopback
 * for its three outcomes: no reply, a busy listen port, and a simulator that answers. Last, it
 * checks the DiscoveryText message for some of those outcomes.
 */
using System.Net;
using System.Net.Sockets;
using Lorvodor.Capture;
using Lorvodor.Core.Telemetry;

namespace Lorvodor.Tests;

public sealed class DiscoveryTests
{
    private static IPAddress Ip(string s) => IPAddress.Parse(s);

    // Job 8: which hosts a search pings, from made-up interface lists.
    [Fact]
    public void CandidatesSweepEachSubnetOnceWithThePreferredAddressFirst()
    {
        // Both addresses share one /24, so that subnet is swept once, not twice.
        var candidates = PlayStationDiscovery.Candidates(
            [(Ip("192.168.1.20"), Ip("255.255.255.0")), (Ip("192.168.1.30"), Ip("255.255.255.0"))],
            preferred: Ip("192.168.1.77"));
        Assert.Equal(Ip("192.168.1.77"), candidates[0]);
        Assert.Equal(252, candidates.Count);   // .1 to .254, the preferred once, this machine's two addresses left out
        Assert.DoesNotContain(Ip("192.168.1.20"), candidates);
        Assert.DoesNotContain(Ip("192.168.1.30"), candidates);
        Assert.DoesNotContain(Ip("192.168.1.0"), candidates);
        Assert.DoesNotContain(Ip("192.168.1.255"), candidates);
    }

    [Theory]
    [InlineData("255.255.255.254")]   // /31
    [InlineData("255.255.255.255")]   // /32
    [InlineData("0.0.0.0")]           // misreported
    [InlineData(null)]                // missing
    public void OddMasksAreSweptAsA24(string? mask)
    {
        // With a /31 or /32 mask, a zero mask or no mask, the subnet is taken as a /24: 254 hosts,
        // minus the machine's own address, makes 253.
        var candidates = PlayStationDiscovery.Candidates([(Ip("10.0.5.9"), mask is null ? null : Ip(mask))]);
        Assert.Equal(253, candidates.Count);
        Assert.All(candidates, c => Assert.StartsWith("10.0.5.", c.ToString()));
    }

    [Fact]
    public void LargeLoopbackAndLinkLocalSubnetsAreNotSwept()
    {
        // A /22 holds 1022 usable hosts, and leaving out the machine's own address gives 1021.
        Assert.Equal(1021, PlayStationDiscovery.Candidates([(Ip("10.1.4.1"), Ip("255.255.252.0"))]).Count);   // /22
        // A /21 holds 2046 hosts, more than the limit, and loopback and link-local networks are
        // skipped, so nothing is left.
        Assert.Empty(PlayStationDiscovery.Candidates([
            (Ip("10.2.0.1"), Ip("255.255.248.0")),    // /21: over 1024 hosts
            (Ip("127.0.0.1"), Ip("255.0.0.0")),
            (Ip("169.254.3.4"), Ip("255.255.0.0")),
        ]));
    }

    [Fact]
    public async Task ProbeFindsTheSimulatorAndTellsWhyNothingWasFound()
    {
        const int heartbeatPort = 47839, listenPort = 47840;   // the GT7 pair's layout, off its ports
        var loopback = new[] { IPAddress.Loopback };

        // With nothing listening, Probe waits out its 400 ms and reports NoReply.
        var silent = PlayStationDiscovery.Probe(loopback, listenPort, heartbeatPort, TimeSpan.FromMilliseconds(400));
        Assert.Equal(new DiscoveryResult(DiscoveryOutcome.NoReply), silent);

        // Holding the listen port makes Probe report PortBusy, and portWait bounds how long it
        // keeps trying to bind.
        using (new UdpClient(listenPort))
        {
            var busy = PlayStationDiscovery.Probe(loopback, listenPort, heartbeatPort, TimeSpan.FromSeconds(1), portWait: TimeSpan.FromMilliseconds(200));
            Assert.Equal(DiscoveryOutcome.PortBusy, busy.Outcome);
            Assert.Contains("33740", DiscoveryText.NotFound(busy.Outcome));
        }

        using var stop = new CancellationTokenSource();
        var simulation = new Gt7Simulator(new Gt7SimulatorOptions { HeartbeatPort = heartbeatPort }).RunAsync(stop.Token);
        // Probe blocks, so it runs on a pool thread while the simulator's async loop answers the
        // heartbeat.
        var found = await Task.Run(() => PlayStationDiscovery.Probe(loopback, listenPort, heartbeatPort, TimeSpan.FromSeconds(3)));
        // The simulator is stopped and awaited after the probe returns, so it stops before the
        // next test runs.
        stop.Cancel();
        await simulation;
        Assert.Equal(new DiscoveryResult(DiscoveryOutcome.Found, "127.0.0.1"), found);

        Assert.Contains("Wi-Fi", DiscoveryText.NotFound(DiscoveryOutcome.NoNetwork));
        Assert.StartsWith("No respondió", DiscoveryText.NotFound(DiscoveryOutcome.NoReply));
    }
}
