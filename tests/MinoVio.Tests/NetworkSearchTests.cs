using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MinoVio.Core;
using Xunit;

namespace MinoVio.Tests;

/// <summary>
/// Scans private subnets, so tests/run.sh runs it only inside the evnono-pc namespace of
/// shared/netns.sh, with the EvnoNo stand-in listening in evnono-dev on 10.231.0.2:65400.
/// </summary>
[Trait("Category", "Network")]
public class NetworkSearchTests
{
    [Fact]
    public async Task SearchFindsTheServerInTheSubnetThenNoOther()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(u.Address)).Select(u => u.Address.ToString()).ToArray();
        Assert.True(addresses.SequenceEqual(["10.231.0.1"]), "Runs only inside the evnono-pc namespace, not on " + string.Join(", ", addresses));

        using var http = new HttpClient();
        var session = new NetworkDiscovery(new FiscalApiClient(http)).CreateSession(ConnectSettings.Endpoint("127.0.0.1"));
        Assert.Equal(254, session.Total);
        var checkedMost = 0;
        var progress = new SyncProgress<DiscoveryProgress>(p => { lock (session) checkedMost = Math.Max(checkedMost, p.Checked); Assert.Equal(254, p.Total); });

        var server = await session.FindNextAsync(progress, CancellationToken.None);
        Assert.Equal("10.231.0.2", server!.IpAddress);
        Assert.Equal("http://10.231.0.2:65400/api/Receipt", server.Address);
        Assert.True(session.HasRemaining);

        Assert.Null(await session.FindNextAsync(progress, CancellationToken.None));
        Assert.False(session.HasRemaining);
        Assert.Equal(254, checkedMost);
    }
}
