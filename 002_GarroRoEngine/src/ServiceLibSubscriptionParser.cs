using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Models.Entities;
using GarroRo.Core.Subscriptions;

namespace GarroRo.Engine;

/// <summary>
/// Parses a subscription payload into ping candidates.
///
/// Unlike the v2rayN GUI - which always reads a remote subscription as Base64
/// - this honours the payload's own shape, because a panel's format tells us
/// something the link list alone does not: a different client kernel. Xray-JSON
/// is what marks a feed for an Xray-core client.
/// </summary>
public sealed class ServiceLibSubscriptionParser : ISubscriptionParser
{
    public SubscriptionParseResult Parse(string content)
    {
        // Trimming first lets leading whitespace or a trailing newline through, so Detect sees the
        // real first character and an all-whitespace payload counts as empty.
        var text = content.Trim();
        if (text.Length == 0)
            return new SubscriptionParseResult(SubscriptionFormat.Links, []);

        var format = Detect(text);

        if (format == SubscriptionFormat.Json)
        {
            // Only a JSON array that yields at least one entry is reported as XrayJson. An object,
            // an empty array or invalid JSON falls through and is returned under the detected
            // format with no entries.
            var configs = ParseXrayJson(text);
            if (configs is { Count: > 0 })
                return new SubscriptionParseResult(SubscriptionFormat.XrayJson, configs);
        }

        if (format != SubscriptionFormat.Links)
        {
            // A panel has handed us something other than links. Such a payload
            // has no raw endpoint to ping, so it is flagged rather than parsed -
            // and not padded out with ordinary links, which would hide the fact.
            return new SubscriptionParseResult(format, []);
        }

        // Line mode: the subscription is Base64 (or already plain) links,
        // possibly over several lines. A payload that is neither link-shaped
        // before nor after decoding is reported as Unknown rather than
        // silently producing an empty success.
        var lines = ServiceLib.Common.Utils.IsBase64String(text)
            ? ParseLines(ServiceLib.Common.Utils.Base64Decode(text))
            : ParseLines(text);

        if (lines.Count == 0 && !ServiceLib.Common.Utils.IsBase64String(text))
            lines = ParseLines(ServiceLib.Common.Utils.Base64Decode(text));

        var resolved = lines.Count > 0 ? SubscriptionFormat.Links : SubscriptionFormat.Unknown;
        return new SubscriptionParseResult(resolved, lines);
    }

    private static SubscriptionFormat Detect(string text)
    {
        if (text.StartsWith('<'))
            return SubscriptionFormat.Html;

        if (text.StartsWith('{') || text.StartsWith('['))
            return SubscriptionFormat.Json;

        // The "\nproxies:" check catches a top-level key that is not on the first line. Ordinal
        // comparison makes the match case-sensitive.
        return text.StartsWith("proxies:", System.StringComparison.Ordinal) ||
               text.Contains("\nproxies:", System.StringComparison.Ordinal)
            ? SubscriptionFormat.Yaml
            : SubscriptionFormat.Links;
    }

    /// <summary>
    /// Null when the payload is not a JSON array of configs, so the caller can
    /// report the detected format instead of a parse error.
    /// </summary>
    private static List<SubscriptionEntry>? ParseXrayJson(string text)
    {
        try
        {
            var configs = JsonNode.Parse(text) as JsonArray;

            if (configs is null)
                return null;

            var entries = new List<SubscriptionEntry>();
            // Elements that are not objects, or that have no "outbounds" array, are skipped rather
            // than failing the whole feed.
            foreach (var config in configs.OfType<JsonObject>().Where(c => c["outbounds"] is JsonArray))
            {
                // A config without "remarks" gets an empty name.
                var name = config["remarks"]?.GetValue<string>() ?? string.Empty;
                var (address, port) = XrayJsonConfig.Endpoint(config);

                entries.Add(new SubscriptionEntry(
                    name,
                    "XrayJson",
                    address,
                    port,
                    new XrayJsonProfile(name, config),
                    XrayJsonConfig.Label(config)));
            }

            return entries;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static List<SubscriptionEntry> ParseLines(string data)
    {
        var entries = new List<SubscriptionEntry>();
        // Distinct runs after trimming, so the same link repeated with different whitespace or
        // line endings yields one entry, kept at its first position.
        foreach (var raw in data.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct())
        {
            // Lines the resolver cannot turn into a profile are dropped without error, so a feed
            // of only such lines ends up Unknown.
            var config = FmtHandler.ResolveConfig(raw, out _);
            if (config is null)
                continue;

            entries.Add(new SubscriptionEntry(config.Remarks ?? string.Empty, config.ConfigType.ToString(),
                config.Address ?? string.Empty, config.Port, config, Label(config)));
        }

        return entries;
    }

    /// <summary>The protocol / network / security line shown under a line-mode entry.</summary>
    internal static string Label(ProfileItem item)
    {
        // Shadowsocks and WireGuard are spelled out here; any other type is its enum name in upper
        // case.
        var parts = new List<string> { item.ConfigType switch
        {
            EConfigType.Shadowsocks => "SHADOWSOCKS",
            EConfigType.WireGuard => "WIREGUARD",
            _ => item.ConfigType.ToString().ToUpperInvariant(),
        } };

        // Transport and security are only added for these three protocols. Other types show just
        // the protocol, for example "SHADOWSOCKS".
        if (item.ConfigType is EConfigType.VMess or EConfigType.VLESS or EConfigType.Trojan)
        {
            // An empty network counts as TCP. An unrecognised one is shown upper-cased as it
            // stands.
            parts.Add(item.GetNetwork().ToLowerInvariant() switch
            {
                "grpc" => "GRPC",
                "ws" => "WS",
                "xhttp" => "XHTTP",
                "httpupgrade" => "HTTPUPGRADE",
                "kcp" => "MKCP",
                "http" or "h2" => "H2",
                "raw" or "tcp" or "" => "TCP",
                var other => other.ToUpperInvariant(),
            });

            // Security is added only when non-empty, so a VLESS over ws with tls reads "VLESS / WS
            // / TLS" and without it "VLESS / WS".
            if (item.StreamSecurity is { Length: > 0 } sec)
                parts.Add(sec.ToUpperInvariant());
        }

        return string.Join(" / ", parts);
    }
}
