using System.Net;
using System.Net.Sockets;
using Xunit;

namespace drariZa.Tests.Dashboard;

public class ServerPingProbeTests
{
    [Fact]
    public async Task TcpPingMeasuresAnOpenHostPortAndFailsOnAClosedOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            Assert.True(await ServerPingProbe.MeasureTcpHostAsync("127.0.0.1:" + port) >= 1);
            Assert.True(await ServerPingProbe.MeasureTcpHostAsync("tcp://127.0.0.1:" + port + "/probe") >= 1);
        }
        finally
        {
            listener.Stop();
        }

        Assert.Null(await ServerPingProbe.MeasureTcpHostAsync("127.0.0.1:" + port));
        Assert.Null(await ServerPingProbe.MeasureAsync("http://127.0.0.1:" + port + "/"));
    }
}
