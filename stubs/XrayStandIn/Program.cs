// Stand-in for the Xray core, for development and tests only: ServiceLibEngineRuntime starts it in
// place of the real one (GARRORO_CORE_PATH) as `XrayStandIn run -c <config.json>`, and the service
// stand-in does the same for TUN. It reads the config XrayJsonConfig builds and serves its local
// inbounds (Core.cs): mixed and http (SOCKS5, HTTP CONNECT and plain HTTP proxying) and socks
// (SOCKS5, no auth, TCP CONNECT only); a tun inbound is skipped, since the stand-in makes no
// adapter. Each connection goes to the outbound the routing picks: "freedom" dials the target
// itself, vless/vmess/trojan/shadowsocks reach the stand-in VPN endpoint the outbound names with the
// stand-ins' own tunnel protocol (stubs/StandInHost/Feed/FeedTunnels.cs). With metrics.listen it
// serves Xray's counters as /debug/vars. Output follows Xray: a "started" line once it listens,
// "failed" lines for connections that fail, and "Failed to start: …" with exit code 23.
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarroRo.StandIns.Xray;

if (args is not ["run", "-c" or "-config", var path])
{
    Console.Error.WriteLine("usage: XrayStandIn run -c <config.json>");
    return 2;
}

Core core;
try
{
    core = new Core(JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException("the config is not a JSON object"));
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
{
    Console.WriteLine($"Failed to start: main: failed to load config files: [{path}] > {ex.Message}");
    return 23;
}

try
{
    core.Start();
}
catch (Exception ex) when (ex is SocketException or InvalidOperationException or FormatException)
{
    Console.WriteLine($"Failed to start: app/proxyman/inbound: failed to listen TCP > {ex.Message}");
    return 23;
}

core.Log("Warning", "core: Xray stand-in (GarroRo) started");
await Task.Delay(Timeout.Infinite);
return 0;
