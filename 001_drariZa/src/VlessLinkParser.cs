using System.Text.RegularExpressions;

namespace drariZa;

public sealed class VlessLinkParser
{
    private static readonly Regex LinkPattern = new(@"vless://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // vless://id@host:port?type=&security=&flow=&sni=&fp=&pbk=&sid=&path=&host=&mode=&extra=#name
    public VlessProfile? Parse(string link)
    {
        var text = (link ?? "").Trim();
        if (!text.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || string.IsNullOrWhiteSpace(uri.UserInfo)
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.Port <= 0)
            return null;

        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            query[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }

        var profile = new VlessProfile
        {
            Id = Uri.UnescapeDataString(uri.UserInfo),
            Address = uri.Host.Trim('[', ']'),
            Port = uri.Port
        };
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        if (name.Length > 0) profile.Name = name;

        string Get(string key, string fallback) =>
            query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

        profile.Type = Get("type", profile.Type);
        profile.Security = Get("security", profile.Security);
        profile.Flow = Get("flow", profile.Flow);
        profile.Sni = Get("sni", profile.Sni);
        profile.Fingerprint = Get("fp", profile.Fingerprint);
        profile.PublicKey = Get("pbk", profile.PublicKey);
        profile.ShortId = Get("sid", profile.ShortId);
        profile.Path = Get("path", profile.Path);
        profile.Host = Get("host", profile.Host);
        profile.Mode = Get("mode", profile.Mode);
        profile.Extra = Get("extra", profile.Extra);
        return profile;
    }

    public List<VlessProfile> ParseMany(string text)
    {
        var profiles = new List<VlessProfile>();
        foreach (Match match in LinkPattern.Matches(text ?? ""))
        {
            var profile = Parse(match.Value);
            if (profile != null) profiles.Add(profile);
        }
        return profiles;
    }
}
