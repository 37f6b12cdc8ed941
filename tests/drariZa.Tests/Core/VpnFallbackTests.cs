using Xunit;

namespace drariZa.Tests.Core;

public class VpnFallbackTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    private static string Candidate(string attempt, string route, string retryOn = "\"connect_timeout\"", bool proven = true) => $$"""
        {"attempt_id":"{{attempt}}","protocol_id":"connect_ip","route_id":"{{route}}","launch_method":"service_pipe",
         "config_format":"launch_metadata_v2","expires_at":"2026-12-10T12:30:00Z","retry_on":[{{retryOn}}],
         "required_capabilities":["wintun"],"export_only":false,"runtime_proven":{{(proven ? "true" : "false")}}}
        """;

    private static string Plan(params string[] candidates) => $$"""
        {"schema_version":"cybedex_vpn_fallback_plan_v1","policy_id":"p1","session_contract_version":2,
         "vpn_session_id":"s1","max_attempts":3,"expires_at":"2026-12-10T13:00:00Z",
         "candidates":[{{string.Join(",", candidates)}}],"payload_logged":false}
        """;

    private static readonly VpnFallbackPlatformCapabilities Platform =
        new(new[] { "service_pipe" }, new[] { "launch_metadata_v2" }, new[] { "wintun" });

    [Fact]
    public void PlanWalksCandidatesInOrderOnRetryableFailures()
    {
        Assert.True(VpnFallbackParser.TryParse(Plan(Candidate("a1", "r1"), Candidate("a2", "r2")), Now, out var plan, out var error), error);

        Assert.True(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, Array.Empty<string>(), null!, out var first, out _));
        Assert.Equal("a1", first.AttemptId);
        Assert.True(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, new[] { "a1" }, "connect_timeout", out var second, out _));
        Assert.Equal("r2", second.RouteId);

        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, new[] { "a1" }, "auth_rejected", out _, out error));
        Assert.Equal(VpnFallbackPlanner.TerminalFailureError, error);
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, new[] { "a1" }, "dns_unreachable", out _, out error));
        Assert.Equal(VpnFallbackPlanner.RetryNotAllowedError, error);
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, new[] { "a2" }, "connect_timeout", out _, out error));
        Assert.Equal(VpnFallbackPlanner.StateError, error);
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, new[] { "a1", "a2" }, "connect_timeout", out _, out error));
        Assert.Equal(VpnFallbackPlanner.AttemptsExhaustedError, error);
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now.AddHours(1), Array.Empty<string>(), null!, out _, out error));
        Assert.Equal(VpnFallbackPlanner.PlanExpiredError, error);
    }

    [Fact]
    public void PlannerRefusesUnprovenAndUnsupportedCandidates()
    {
        Assert.True(VpnFallbackParser.TryParse(Plan(Candidate("a1", "r1", proven: false)), Now, out var plan, out _));
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, Platform, Now, Array.Empty<string>(), null!, out _, out var error));
        Assert.Equal(VpnFallbackPlanner.RuntimeNotProvenError, error);

        Assert.True(VpnFallbackParser.TryParse(Plan(Candidate("a1", "r1")), Now, out plan, out _));
        var noWintun = new VpnFallbackPlatformCapabilities(new[] { "service_pipe" }, new[] { "launch_metadata_v2" }, new[] { "tun" });
        Assert.False(VpnFallbackPlanner.TrySelectNext(plan!, noWintun, Now, Array.Empty<string>(), null!, out _, out error));
        Assert.Equal(VpnFallbackPlanner.CapabilityMissingError, error);
    }

    [Theory]
    [InlineData("{\"admission_token\":\"x\"}", VpnFallbackParser.SensitiveFieldError)]
    [InlineData("not json", VpnFallbackParser.InvalidJsonError)]
    [InlineData("[]", VpnFallbackParser.ShapeError)]
    public void ParserRefusesBadDocuments(string json, string expected)
    {
        Assert.False(VpnFallbackParser.TryParse(json, Now, out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void ParserRefusesPlanRules()
    {
        string Parse(string json) { VpnFallbackParser.TryParse(json, Now, out _, out var error); return error; }

        Assert.Equal(VpnFallbackParser.PayloadLoggingError, Parse(Plan(Candidate("a1", "r1")).Replace("\"payload_logged\":false", "\"payload_logged\":true")));
        Assert.Equal(VpnFallbackParser.ExpiredError, Parse(Plan(Candidate("a1", "r1")).Replace("13:00:00Z", "11:00:00Z")));
        Assert.Equal(VpnFallbackParser.CandidateExpiredError, Parse(Plan(Candidate("a1", "r1").Replace("12:30:00Z", "13:30:00Z"))));
        Assert.Equal(VpnFallbackParser.CandidateIdentityError, Parse(Plan(Candidate("a1", "r1"), Candidate("a2", "r1"))));
        Assert.Equal(VpnFallbackParser.RetryClassError, Parse(Plan(Candidate("a1", "r1", "\"auth_rejected\""))));
        Assert.Equal(VpnFallbackParser.AttemptBoundError, Parse(Plan()));
    }
}
