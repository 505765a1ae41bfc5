/*
 * Checks the probing code against the network the tests run in. NetworkProbe.ReadNetwork must find
 * the adapter, the router and the name server. DnsClient must get a clean answer from a server
 * that replies and a failure from an address that stays silent. A measurement round given a
 * cancelled token must throw rather than return a result.
 */
using System.Net;
using OutageLog.Core.Config;
using OutageLog.Core.Probing;

namespace OutageLog.Tests;

/// <summary>The probe's view of the stand-in network's namespace.</summary>
public class NetworkTests
{
    [Fact]
    public void ReadNetwork_picks_the_adapter_its_gateway_and_dns_server()
    {
        // ReadNetwork is static and reads the machine's live network state, so these expectations
        // hold only inside this network. The router also serves names here, which is why one
        // address is expected twice.
        var net = NetworkProbe.ReadNetwork();
        Assert.True(net.HasLink);
        Assert.Equal("eth0", net.AdapterName);
        Assert.Equal(IPAddress.Parse("10.77.0.1"), net.Gateway);
        Assert.Equal(IPAddress.Parse("10.77.0.1"), net.DnsServer);
    }

    [Fact]
    public async Task DnsClient_gets_an_answer_and_fails_without_a_server()
    {
        var answer = await DnsClient.QueryAsync(IPAddress.Parse("10.77.0.1"), "www.outagelog.test", TimeSpan.FromSeconds(3), CancellationToken.None);
        Assert.True(answer.Ok);
        Assert.Equal(0, answer.ResponseCode);
        // Nothing answers at this address, so the 300 ms timeout runs out and the result carries
        // -1 instead of a response code.
        var silent = await DnsClient.QueryAsync(IPAddress.Parse("10.77.1.2"), "www.outagelog.test", TimeSpan.FromMilliseconds(300), CancellationToken.None);
        Assert.False(silent.Ok);
        Assert.Equal(-1, silent.ResponseCode);
    }

    [Fact]
    public async Task A_round_cancelled_while_pinging_the_router_ends_in_a_cancellation()
    {
        using var data = new DataFolder(standInSettings: true);
        var settings = SettingsStore.Load();
        var probe = new NetworkProbe(() => settings);
        // The token is cancelled before the call. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probe.MeasureAsync(DateTime.UtcNow, false, new CancellationToken(true)));
    }
}
