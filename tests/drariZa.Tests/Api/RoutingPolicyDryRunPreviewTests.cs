using Xunit;

namespace drariZa.Tests.Api;

public class RoutingPolicyDryRunPreviewTests
{
    [Fact]
    public void NoPolicyOrPolicyOffWouldNotApply()
    {
        Assert.Equal("dry_run=disabled reason=empty mode=off entries=0 domains=0 cidr4=0 cidr6=0",
            RoutingPolicyDryRunPreview.Build(null).SummaryLine);

        var off = RoutingPolicyDryRunPreview.Build(new RoutingPolicyResponse { Mode = "off", Enabled = true, EntriesCount = 4 });
        Assert.False(off.WouldApply);
        Assert.StartsWith("dry_run=disabled reason=policy_off_or_empty", off.SummaryLine);
    }

    [Fact]
    public void EnabledPolicyCountsEntriesByKindWhenTotalsAreMissing()
    {
        var policy = new RoutingPolicyResponse
        {
            Mode = " smart ",
            Enabled = true,
            Cidr6Count = 5,
            Entries =
            [
                new RoutingPolicyEntry { Kind = "domain" },
                new RoutingPolicyEntry { Kind = "DOMAIN" },
                new RoutingPolicyEntry { Kind = "cidr4" }
            ]
        };

        var result = RoutingPolicyDryRunPreview.Build(policy);

        Assert.True(result.WouldApply);
        Assert.Equal("dry_run=ready mode=smart entries=8 domains=2 cidr4=1 cidr6=5 action=direct", result.SummaryLine);
        Assert.Contains("would_add_xray_direct_rules=true", result.DiagnosticText);
    }
}
