using Xunit;

namespace drariZa.Tests.Service;

public class CoreManagerTests
{
    [Fact]
    public void RefusesToStartWithoutItsResourceFiles()
    {
        var manager = new CoreManager();

        var ex = Assert.Throws<TunnelStartupException>(() => manager.Start("{\"inbounds\":[]}", "203.0.113.5"));

        Assert.Equal("missing_resource_file", ex.Code);
        Assert.Equal("failed", manager.State);
        Assert.Equal("missing_resource_file", manager.LastErrorCode);
        Assert.False(manager.IsRunning);
        manager.Stop();
        Assert.Equal("stopped", manager.State);
    }
}
