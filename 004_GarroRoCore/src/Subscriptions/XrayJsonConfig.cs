using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarroRo.Core.Subscriptions;

/// <summary>
/// Config JSON-подписки от конструктора Xray — полноценный JSON конфигурации Xray-core:
/// routing с правилами ru-direct, dns, балансировки. Панельный JSON служит шаблоном целиком,
/// поверх него накладываются только локальные нужды движка: socks-входящий на локальном порту
/// (входящие панели заменяются), правила ru-direct, tun-режим и статистика.
/// </summary>
public static class XrayJsonConfig
{
    /// <summary>
    /// Outbounds with these protocols are never main, are never renamed, and are skipped by the
    /// latency test.
    /// </summary>
    private static readonly HashSet<string> ServiceProtocols = new()
        { "freedom", "blackhole", "dns", "loopback" };

    /// <summary>Адрес tun-интерфейса Xray.</summary>
    public const string TunAddress = "172.18.0.1/30";

    /// <summary>
    /// Первый соединительный (не служебный) outbound из Xray-конфига.
    /// </summary>
    public static JsonObject? MainOutbound(JsonObject config) =>
        Outbounds(config).FirstOrDefault(o => !ServiceProtocols.Contains(Protocol(o)));

    /// <summary>
    /// Подпись конфига: протокол первого соединительного outbound'а; для VLESS/VMess/Trojan
    /// дополняется транспортом и безопасностью в терминологии панели
    /// (TCP для raw и tcp, MKCP вместо kcp).
    /// </summary>
    public static string Label(JsonObject config)
    {
        var main = MainOutbound(config);
        // With no connecting outbound, the label is just "JSON".
        if (main is null) return "JSON";
        var protocol = Protocol(main);
        // This check runs before the VLESS/VMess/Trojan branch and returns early, so hysteria
        // outbounds never get transport or security parts.
        if (protocol == "hysteria") return "HYSTERIA2 / JSON";
        var label = new List<string> { protocol.ToUpperInvariant() };
        if (protocol is "vless" or "vmess" or "trojan")
        {
            var stream = main["streamSettings"] as JsonObject;
            // A missing network counts as tcp, so it is labelled TCP.
            var network = (stream?["network"]?.GetValue<string>() ?? "tcp").ToLowerInvariant();
            label.Add(network switch { "raw" or "tcp" => "TCP", "kcp" => "MKCP", _ => network.ToUpperInvariant() });
            var security = stream?["security"]?.GetValue<string>();
            // Empty or "none" security is left out, so a plain VLESS over TCP becomes "VLESS / TCP
            // / JSON".
            if (!string.IsNullOrEmpty(security) && security != "none") label.Add(security.ToUpperInvariant());
        }
        label.Add("JSON");
        return string.Join(" / ", label);
    }

    /// <summary>Адрес/порт основного сервера для проверки задержки.</summary>
    public static (string Host, int Port) Endpoint(JsonObject config)
    {
        var settings = MainOutbound(config)?["settings"] as JsonObject;
        // VLESS/VMess put the server in vnext and Trojan/Shadowsocks-style protocols in servers.
        // Otherwise the address and port are read from settings directly.
        var server = (settings?["vnext"] as JsonArray)?.FirstOrDefault() as JsonObject
                     ?? (settings?["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
                     ?? settings;
        var host = server?["address"]?.GetValue<string>() ?? string.Empty;
        // A missing or non-integer port gives 0, and a missing address gives an empty host.
        // Callers must treat (empty, 0) as no endpoint.
        var port = server?["port"] is JsonValue p && p.TryGetValue<int>(out var n) ? n : 0;
        return (host, port);
    }

    /// <param name="runtime">Локальные параметры запуска: socks-порт, ru-direct, tun и порт статистики.</param>
    public static string Build(JsonObject panelConfig, XrayJsonRuntime runtime)
    {
        // The panel object is cloned so callers can reuse it for later builds.
        var config = (JsonObject)panelConfig.DeepClone();
        // «remarks» — имя конфига внутри панели, движку не нужно.
        config.Remove("remarks");

        // The panel's log settings are always replaced.
        config["log"] = new JsonObject { ["loglevel"] = "info", ["access"] = "none" };

        // Соединительные outbound'ы панели получают префикс «proxy-», ссылки на них
        // перепривязываются.
        RenameProxyTags(config);

        var inbounds = new JsonArray
        {
            new JsonObject
            {
                // The "socks" tag is kept even though the protocol is mixed, which accepts both
                // SOCKS and HTTP on one port.
                ["tag"] = "socks",
                ["listen"] = "127.0.0.1",
                ["port"] = runtime.SocksPort,
                ["protocol"] = "mixed",
                ["settings"] = new JsonObject { ["udp"] = true },
                ["sniffing"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["destOverride"] = new JsonArray("http", "tls", "quic"),
                    ["routeOnly"] = true,
                },
            },
        };

        // Своя маршрутизация не затирает правила панели — свои правила вставляются в их начало.
        var routing = config["routing"] as JsonObject ?? [];
        config["routing"] = routing;
        var rules = routing["rules"] as JsonArray ?? [];
        routing["rules"] = rules;

        if (runtime.RuDirect)
        {
            var direct = EnsureOutbound(config, "freedom", "direct");
            // Reversing first and then inserting each rule at index 0 keeps the rules in their
            // listed order, ahead of the panel's rules.
            foreach (var rule in RuDirectRules(direct).Reverse()) rules.Insert(0, rule);
        }

        // This block runs after ru-direct, and each Insert(0) goes in front of the last. The final
        // order is discovery block, multicast block, tun DNS on port 53, ru-direct rules, then the
        // panel's rules. Tun traffic is therefore filtered before any direct routing.
        if (runtime.Tun)
        {
            inbounds.Add(TunInbound(TunDns(config)));
            var dnsOut = EnsureOutbound(config, "dns", "dns-out");
            var block = EnsureOutbound(config, "blackhole", "block");
            // DNS-запросы из tun — в dns-out.
            rules.Insert(0, new JsonObject { ["inboundTag"] = new JsonArray("tun"), ["port"] = "53", ["outboundTag"] = dnsOut });
            // Multicast блокируется.
            rules.Insert(0, new JsonObject { ["ip"] = new JsonArray("224.0.0.0/3", "ff00::/8"), ["outboundTag"] = block });
            // Локальные обнаружения (mDNS/NetBIOS/RPC) блокируются.
            rules.Insert(0, new JsonObject
            {
                ["network"] = "udp",
                ["port"] = "135,137-139,5353",
                ["outboundTag"] = block,
            });
        }

        // The panel's own inbounds are dropped. Only the local socks inbound and the optional tun
        // inbound remain.
        config["inbounds"] = inbounds;
        if (runtime.StatsPort is { } statsPort)
        {
            // Статистика трафика на локальном порту метрик.
            config["stats"] = new JsonObject();
            // Metrics listen on loopback only, on the given port.
            config["metrics"] = new JsonObject { ["listen"] = $"127.0.0.1:{statsPort}" };
            // Счётчики уровня системы: суммарный трафик outbound'ов.
            var policy = config["policy"] as JsonObject ?? [];
            config["policy"] = policy;
            // Existing policy.system keys from the panel are kept, and only the two outbound
            // counters are forced on.
            var system = policy["system"] as JsonObject ?? [];
            policy["system"] = system;
            system["statsOutboundUplink"] = true;
            system["statsOutboundDownlink"] = true;
        }

        return config.ToJsonString();
    }

    /// <summary>
    /// Один конфиг Xray-core для проверки задержки нескольких серверов: по socks-inbound на сервер.
    /// Для каждого сервера клонируется его исходящий стек (с цепочкой sockopt.dialerProxy/proxySettings)
    /// под теги с уникальным суффиксом, а правило направляет его inbound в его основной outbound.
    /// </summary>
    public static string BuildLatencyTest(IReadOnlyList<(JsonObject Config, int Port)> servers)
    {
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        for (var i = 0; i < servers.Count; i++)
        {
            var (config, port) = servers[i];
            var main = MainOutbound(config);
            if (main is null) continue; // без соединительного outbound'а проверять нечего
            // The suffix uses the list index even when a server is skipped. Suffixes stay unique,
            // and gaps are harmless.
            var suffix = $"-t{i}";
            // Все outbounds панели по имени — для подъёма цепочки;
            var all = Outbounds(config).Where(o => o["tag"] is not null)
                .GroupBy(o => o["tag"]!.GetValue<string>())
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var stack = new List<JsonObject>();
            Collect(main, all, stack);
            // Untagged outbounds are left out of the map because no reference can name them.
            var renamed = stack.Select(o => (string?)o["tag"]).Where(t => t is not null)
                .ToDictionary(t => t!, t => t + suffix, StringComparer.Ordinal);
            foreach (var o in stack)
            {
                var copy = (JsonObject)o.DeepClone();
                // An untagged main outbound gets "main" plus the suffix. The rule below uses the
                // same fallback so the two still match.
                copy["tag"] = (o["tag"]?.GetValue<string>() ?? "main") + suffix;
                Rewrite(copy, renamed); // перепривязка локальных ссылок стека на suffix-теги
                outbounds.Add(copy);
            }
            inbounds.Add(new JsonObject
            {
                ["tag"] = "in" + suffix,
                ["listen"] = "127.0.0.1",
                ["port"] = port,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["udp"] = false },
            });
            rules.Add(new JsonObject
            {
                ["inboundTag"] = new JsonArray("in" + suffix),
                ["outboundTag"] = (main["tag"]?.GetValue<string>() ?? "main") + suffix,
            });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["rules"] = rules },
        }.ToJsonString();
    }

    /// <summary>Исходящие, на которые main ссылается по цепочке: dialerProxy и proxySettings.</summary>
    private static void Collect(JsonObject outbound, IReadOnlyDictionary<string, JsonObject> all, List<JsonObject> into)
    {
        // List.Contains compares JsonObject by reference here. It stops dialerProxy/proxySettings
        // cycles and keeps a shared outbound to a single copy.
        if (into.Contains(outbound)) return;
        into.Add(outbound);
        var refs = new[] { outbound["streamSettings"]?["sockopt"]?["dialerProxy"]?.GetValue<string>(),
                           outbound["proxySettings"]?["tag"]?.GetValue<string>() };
        foreach (var tag in refs)
            if (tag is not null && all.TryGetValue(tag, out var target)) Collect(target, all, into);
    }

    /// <summary>Правила прямого выхода: российские домены и IP идут мимо прокси.</summary>
    private static IEnumerable<JsonObject> RuDirectRules(string directTag) => new[]
    {
        new JsonObject
        {
            ["domain"] = new JsonArray("geosite:category-ru", "geosite:category-gov-ru",
                "domain:ru", "domain:su", "domain:xn--p1ai"),
            ["outboundTag"] = directTag,
        },
        new JsonObject
        {
            ["ip"] = new JsonArray("geoip:ru"),
            ["outboundTag"] = directTag,
        },
    };

    /// <summary>
    /// Тег outbound'а нужного протокола; если такого нет — добавляет свой с заданным тегом.
    /// </summary>
    private static string EnsureOutbound(JsonObject config, string protocol, string tag)
    {
        // An existing outbound of the same protocol is reused under its own tag. A new one is
        // added only when none exists, or when the first one of that protocol has no tag.
        var existing = Outbounds(config).FirstOrDefault(o => Protocol(o) == protocol)?["tag"]?.GetValue<string>();
        if (existing is not null) return existing;
        // A config without an outbounds array gets one created here.
        var outbounds = config["outbounds"] as JsonArray ?? [];
        config["outbounds"] = outbounds;
        outbounds.Add(new JsonObject { ["tag"] = tag, ["protocol"] = protocol });
        return tag;
    }

    /// <summary>
    /// DNS-серверы tun-входящего: IP-адреса из dns.servers панели; если таких нет — 1.1.1.1 и 8.8.8.8.
    /// </summary>
    private static JsonArray TunDns(JsonObject config)
    {
        // Список серверов мог быть в любом формате (строка или детальный объект).
        var panel = (config["dns"]?["servers"] as JsonArray)?
            .Select(s => s is JsonValue v && v.TryGetValue<string>(out var plain) ? plain : (string?)s?["address"])
            .Where(a => a is not null && System.Net.IPAddress.TryParse(a, out _))
            .Distinct()
            .ToList() ?? [];
        // The fallback is used when the panel lists no servers or only non-IP entries such as DoH
        // URLs or domain names.
        if (panel.Count == 0) panel = ["1.1.1.1", "8.8.8.8"];
        return new JsonArray(panel.Select(a => (JsonNode?)a).ToArray());
    }

    // Встроенный tun-входящий Xray: адаптер xray_tun с системными маршрутами на весь трафик.
    private static JsonObject TunInbound(JsonArray dns) => new()
    {
        ["tag"] = "tun",
        ["protocol"] = "tun",
        ["settings"] = new JsonObject
        {
            ["name"] = "xray_tun",
            ["MTU"] = 9000,
            ["gateway"] = new JsonArray(TunAddress),
            ["dns"] = dns,
            ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"),
            ["autoOutboundsInterface"] = "auto",
            ["autoSystemWfpBlockLeak"] = new JsonArray("dns", "misconfigtun"),
        },
        ["sniffing"] = new JsonObject
        {
            ["enabled"] = true,
            ["destOverride"] = new JsonArray("http", "tls"),
            ["routeOnly"] = true,
        },
    };

    private static void RenameProxyTags(JsonObject config)
    {
        var renamed = new Dictionary<string, string>();
        foreach (var outbound in Outbounds(config).Where(o => !ServiceProtocols.Contains(Protocol(o))))
        {
            var tag = outbound["tag"]?.GetValue<string>();
            // Any tag already starting with "proxy" is left as is, not only "proxy-". A tag like
            // "proxyA" is neither prefixed nor rewritten.
            if (tag is null || tag.StartsWith("proxy", StringComparison.Ordinal)) continue;
            renamed[tag] = "proxy-" + tag;
            outbound["tag"] = renamed[tag];
        }
        if (renamed.Count == 0) return;
        // This runs over the whole config, routing and balancers included. It happens before the
        // local inbound and local rules are added, so their tags are never rewritten.
        Rewrite(config, renamed);
    }

    /// <summary>Перепривязка ссылок на переименованные теги.</summary>
    private static void Rewrite(JsonNode? node, IReadOnlyDictionary<string, string> renamed)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied into a list first because obj[key] is reassigned inside the
                // loop.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var value = obj[key];
                    // Only string values under these keys are rebound. Values that don't match a
                    // renamed tag fall through to the recursive walk.
                    if (key is "outboundTag" or "fallbackTag" or "dialerProxy" && value is JsonValue v
                        && v.TryGetValue<string>(out var tag) && renamed.TryGetValue(tag, out var nt)) { obj[key] = nt; continue; }
                    if (key == "proxySettings" && value is JsonObject pr && pr["tag"]?.GetValue<string>() is { } prTag
                        && renamed.TryGetValue(prTag, out var pt)) { pr["tag"] = pt; continue; }
                    // Селекторы балансировщиков — префиксы тегов: совпавшие с переименованными
                    // получают префикс «proxy-».
                    if (key is "selector" or "subjectSelector" && value is JsonArray arr)
                    {
                        for (var i = 0; i < arr.Count; i++)
                        {
                            var prefix = arr[i]?.GetValue<string>();
                            // A selector entry is a tag prefix, so it is renamed when any renamed
                            // tag starts with it. For example, selector "nl" with tag "nl-1"
                            // becomes "proxy-nl", which still matches "proxy-nl-1".
                            if (prefix is not null && renamed.Keys.Any(t => t.StartsWith(prefix, StringComparison.Ordinal)))
                                arr[i] = "proxy-" + prefix;
                        }
                        continue;
                    }
                    Rewrite(value, renamed);
                }
                break;
            case JsonArray arr:
                foreach (var item in arr) Rewrite(item, renamed);
                break;
        }
    }

    private static IEnumerable<JsonObject> Outbounds(JsonObject config) =>
        config["outbounds"] as JsonArray is { } arr ? arr.OfType<JsonObject>() : [];

    private static string Protocol(JsonObject outbound) =>
        outbound["protocol"]?.GetValue<string>()?.ToLowerInvariant() ?? string.Empty;
}
