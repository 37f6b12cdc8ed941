/*
 * Turns a VLESS profile into an Xray JSON configuration string: a local SOCKS inbound on loopback,
 * a VLESS outbound over TCP or XHTTP with Reality settings, dns, freedom and blackhole outbounds,
 * and an ordered routing table. Required profile fields are checked first, then nested
 * dictionaries are assembled bottom-up and serialized once at the end. Optional XHTTP extras
 * arrive as a JSON string that is parsed and merged into the XHTTP settings, each value converted
 * to a plain CLR value or a detached JsonElement.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace drariZa;

public static class XrayConfigFactory
{
    /// <summary>
    /// Uses LocalSocksPortManager.DefaultPort as the SOCKS port.
    /// </summary>
    public static string Build(VlessProfile profile)
    {
        return Build(profile, LocalSocksPortManager.DefaultPort);
    }

    public static string Build(VlessProfile profile, int localSocksPort)
    {
        // A null profile throws ArgumentNullException; a blank Address, Id or PublicKey throws a
        // plain Exception before any configuration is built.
        if (profile == null) throw new System.ArgumentNullException(nameof(profile));

        if (string.IsNullOrWhiteSpace(profile.Address))
            throw new System.Exception("Address/server пустой.");

        if (string.IsNullOrWhiteSpace(profile.Id))
            throw new System.Exception("UUID пустой.");

        if (string.IsNullOrWhiteSpace(profile.PublicKey))
            throw new System.Exception("Reality publicKey пустой.");

        var user = new Dictionary<string, object?>
        {
            ["id"] = profile.Id,
            ["encryption"] = "none"
        };

        // Flow is written only for non-XHTTP profiles, so an XHTTP profile drops a Flow it
        // carries.
        if (!string.IsNullOrWhiteSpace(profile.Flow) && !profile.IsXHttp)
            user["flow"] = profile.Flow;

        // A blank Sni or Fingerprint is replaced by a fixed fallback; ShortId is copied as given
        // and serializes as null when null.
        var realitySettings = new Dictionary<string, object?>
        {
            ["serverName"] = string.IsNullOrWhiteSpace(profile.Sni) ? "www.microsoft.com" : profile.Sni,
            ["fingerprint"] = string.IsNullOrWhiteSpace(profile.Fingerprint) ? "chrome" : profile.Fingerprint,
            ["publicKey"] = profile.PublicKey,
            ["shortId"] = profile.ShortId,
            ["spiderX"] = "/"
        };

        // Network follows IsXHttp, and a blank Security falls back to "reality"; realitySettings
        // is attached whatever Security says.
        var streamSettings = new Dictionary<string, object?>
        {
            ["network"] = profile.IsXHttp ? "xhttp" : "tcp",
            ["security"] = string.IsNullOrWhiteSpace(profile.Security) ? "reality" : profile.Security,
            ["realitySettings"] = realitySettings
        };

        if (profile.IsXHttp)
        {
            // A blank Host falls back to Sni, and a blank Path or Mode to "/" or "stream-up".
            var xhttpSettings = new Dictionary<string, object?>
            {
                ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path,
                ["host"] = string.IsNullOrWhiteSpace(profile.Host) ? profile.Sni : profile.Host,
                ["mode"] = string.IsNullOrWhiteSpace(profile.Mode) ? "stream-up" : profile.Mode
            };

            // Runs after the defaults, so any path, host or mode key in Extra overwrites them.
            FlattenExtraIntoXhttpSettings(profile.Extra, xhttpSettings);
            streamSettings["xhttpSettings"] = xhttpSettings;
        }

        // Xray checks these rules in order and the first match wins: bypass domains go direct, UDP
        // to port 443 is dropped, port 53 goes through the proxy, private, multicast and broadcast
        // ranges are dropped, and the server's own address goes direct.
        var rules = new object?[]
        {
            new Dictionary<string, object?>
            {
                ["type"] = "field",
                ["domain"] = DirectBypassCatalog.Domains.Select(DirectBypassCatalog.ToXrayDomainRule).Cast<object>().ToArray(),
                ["outboundTag"] = "direct"
            },
            new Dictionary<string, object?>
            {
                ["type"] = "field",
                ["network"] = "udp",
                ["port"] = "443",
                ["outboundTag"] = "block"
            },
            new Dictionary<string, object?>
            {
                ["type"] = "field",
                ["network"] = "udp,tcp",
                ["port"] = "53",
                ["outboundTag"] = "proxy"
            },
            new Dictionary<string, object?>
            {
                ["type"] = "field",
                ["ip"] = new object?[]
                {
                    "geoip:private",
                    "10.0.0.0/8",
                    "172.16.0.0/12",
                    "192.168.0.0/16",
                    "224.0.0.0/4",
                    "239.255.255.250/32",
                    "239.0.0.0/8",
                    "255.255.255.255/32",
                    "ff00::/8"
                },
                ["outboundTag"] = "block"
            },
            new Dictionary<string, object?>
            {
                ["type"] = "field",
                ["ip"] = new object?[] { (string.IsNullOrWhiteSpace(profile.RouteAddress) ? profile.Address : profile.RouteAddress) + "/32" },
                ["outboundTag"] = "direct"
            }
        };

        // DNS is asked over two public resolvers with IPv4 answers only; IPIfNonMatch below
        // resolves a domain that matches no rule and retries the IP rules.
        var root = new Dictionary<string, object?>
        {
            ["log"] = new Dictionary<string, object?> { ["loglevel"] = "warning" },
            ["dns"] = new Dictionary<string, object?>
            {
                ["servers"] = new object?[] { "1.1.1.1", "8.8.8.8" },
                ["queryStrategy"] = "UseIPv4"
            },
            ["inbounds"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    // Listens on loopback only, without authentication, with UDP on; routeOnly
                    // sniffing uses the sniffed host for routing without rewriting the
                    // destination.
                    ["tag"] = "socks-in",
                    ["listen"] = "127.0.0.1",
                    ["port"] = localSocksPort,
                    ["protocol"] = "socks",
                    ["settings"] = new Dictionary<string, object?>
                    {
                        ["auth"] = "noauth",
                        ["udp"] = true
                    },
                    ["sniffing"] = new Dictionary<string, object?>
                    {
                        ["enabled"] = true,
                        ["destOverride"] = new object?[] { "http", "tls", "quic" },
                        ["routeOnly"] = true
                    }
                }
            },
            ["outbounds"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    // Proxy is the first outbound, so Xray sends traffic that matches no rule
                    // through it.
                    ["tag"] = "proxy",
                    ["protocol"] = "vless",
                    ["settings"] = new Dictionary<string, object?>
                    {
                        ["vnext"] = new object?[]
                        {
                            new Dictionary<string, object?>
                            {
                                ["address"] = profile.Address,
                                ["port"] = profile.Port,
                                ["users"] = new object?[] { user }
                            }
                        }
                    },
                    ["streamSettings"] = streamSettings
                },
                new Dictionary<string, object?>
                {
                    ["tag"] = "dns-out",
                    ["protocol"] = "dns"
                },
                new Dictionary<string, object?>
                {
                    ["tag"] = "direct",
                    ["protocol"] = "freedom"
                },
                new Dictionary<string, object?>
                {
                    ["tag"] = "block",
                    ["protocol"] = "blackhole"
                }
            },
            ["routing"] = new Dictionary<string, object?>
            {
                ["domainStrategy"] = "IPIfNonMatch",
                ["rules"] = rules
            }
        };

        // JsonElement values left by ConvertJsonElement are written as their original JSON.
        return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Example: Extra {"mode":"auto","x":5} sets mode to "auto" and adds x as int 5; invalid JSON
    /// or a non-object root leaves the settings unchanged.
    /// </summary>
    private static void FlattenExtraIntoXhttpSettings(string? extra, Dictionary<string, object?> xhttpSettings)
    {
        if (string.IsNullOrWhiteSpace(extra)) return;

        try
        {
            using var extraDoc = JsonDocument.Parse(extra);
            if (extraDoc.RootElement.ValueKind != JsonValueKind.Object) return;

            foreach (var prop in extraDoc.RootElement.EnumerateObject())
                xhttpSettings[prop.Name] = ConvertJsonElement(prop.Value);
        }
        catch
        {
            // Если Extra кривой — не ломаем подключение, используем основные path/host/mode.
        }
    }

    /// <summary>
    /// Numbers become int when they fit, else long, else double, else their text: 42 gives int,
    /// 5000000000 gives long, 1.5 gives double; null and undefined give null.
    /// </summary>
    private static object? ConvertJsonElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                if (element.TryGetInt64(out var int64))
                {
                    if (int64 >= int.MinValue && int64 <= int.MaxValue) return (int)int64;
                    return int64;
                }
                if (element.TryGetDouble(out var dbl)) return dbl;
                return element.ToString();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                // Cloned because extraDoc is disposed when FlattenExtraIntoXhttpSettings returns,
                // and a plain element would no longer be readable at serialization.
                return element.Clone();
            default:
                return null;
        }
    }
}
