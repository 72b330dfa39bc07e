// Stand-ins for the VPN servers the feed's links point at: one TCP listener per protocol on this
// host (vless 8441, vmess 8442, trojan 8443, shadowsocks 8444), each with the user's credential for
// it, made at start. They speak a plain protocol of the
// stand-ins' own, not the real one (stubs/XrayStandIn speaks the other end; transport and TLS
// settings of a link are not emulated):
//   client: one line "<protocol> <credential> <host>:<port>\n" (protocol as Xray names it; the
//           credential percent-escaped: the user id for vless/vmess, the password for trojan,
//           "method:password" for shadowsocks; an IPv6 host in brackets)
//   server: "OK\n" once connected to the target, or "ERR <reason>\n" and close; then raw bytes both ways.
// A target must be an address of this host itself (in its network namespace), so nothing beyond the
// stand-ins is ever reached through them.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GarroRo.StandIns.Feed;

public sealed record FeedTunnel(string Protocol, int Port, string Credential);

public static class FeedTunnels
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Binds the four listeners and serves them until stopping fires.</summary>
    public static IReadOnlyList<FeedTunnel> Start(CancellationToken stopping, ILogger logger)
    {
        FeedTunnel[] tunnels =
        [
            new("vless", 8441, Guid.NewGuid().ToString()),
            new("vmess", 8442, Guid.NewGuid().ToString()),
            new("trojan", 8443, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))),
            new("shadowsocks", 8444, "chacha20-ietf-poly1305:" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))),
        ];
        foreach (var tunnel in tunnels)
        {
            var listener = new TcpListener(IPAddress.Any, tunnel.Port);
            listener.Start();
            stopping.Register(listener.Stop);
            _ = AcceptAsync(listener, tunnel, logger, stopping);
        }
        return tunnels;
    }

    private static async Task AcceptAsync(TcpListener listener, FeedTunnel tunnel, ILogger logger, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptSocketAsync(stopping); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client, tunnel, logger);
        }
    }

    private static async Task ServeAsync(Socket client, FeedTunnel tunnel, ILogger logger)
    {
        using var owned = client;
        using var target = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            string line;
            using (var timeout = new CancellationTokenSource(Timeout))
                line = await ReadLineAsync(client, timeout.Token);
            var parts = line.Split(' ');
            if (parts.Length != 3 || parts[0] != tunnel.Protocol || Uri.UnescapeDataString(parts[1]) != tunnel.Credential)
            {
                await RefuseAsync(client, "authentication failed", logger, tunnel);
                return;
            }

            var colon = parts[2].LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(parts[2][(colon + 1)..], out var port) || port is < 1 or > 65535)
            {
                await RefuseAsync(client, "bad target " + parts[2], logger, tunnel);
                return;
            }
            var host = parts[2][..colon].Trim('[', ']');
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToHashSet();
            IPAddress[] addresses;
            try { addresses = IPAddress.TryParse(host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(host); }
            catch (SocketException ex)
            {
                await RefuseAsync(client, ex.Message, logger, tunnel);
                return;
            }
            if (addresses.FirstOrDefault(a => IPAddress.IsLoopback(a) || local.Contains(a)) is not { } address)
            {
                await RefuseAsync(client, $"target {parts[2]} is not on this host", logger, tunnel);
                return;
            }

            using (var timeout = new CancellationTokenSource(Timeout))
                await target.ConnectAsync(address, port, timeout.Token);
            await client.SendAsync("OK\n"u8.ToArray());
            await Task.WhenAll(CopyAsync(client, target), CopyAsync(target, client));
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            // A client that went away, or a target that refused: either way this tunnel is over.
            if (!target.Connected && client.Connected)
                await RefuseAsync(client, ex.Message, logger, tunnel);
        }
    }

    private static async Task RefuseAsync(Socket client, string reason, ILogger logger, FeedTunnel tunnel)
    {
        logger.LogWarning("{Protocol} tunnel on port {Port} refused: {Reason}", tunnel.Protocol, tunnel.Port, reason);
        try { await client.SendAsync(Encoding.UTF8.GetBytes($"ERR {reason}\n")); }
        catch (SocketException) { }
    }

    /// <summary>The first line, read a byte at a time so nothing after it is taken from the stream.</summary>
    private static async Task<string> ReadLineAsync(Socket socket, CancellationToken cancellationToken)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 1024)
        {
            if (await socket.ReceiveAsync(one, cancellationToken) == 0)
                throw new IOException("closed before the first line");
            if (one[0] == '\n')
                return Encoding.UTF8.GetString([.. line]);
            line.Add(one[0]);
        }
        throw new IOException("first line too long");
    }

    /// <summary>Copies until the source ends, then passes the end on, so each direction closes by itself.</summary>
    private static async Task CopyAsync(Socket from, Socket to)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            int read;
            while ((read = await from.ReceiveAsync(buffer)) > 0)
                await to.SendAsync(buffer.AsMemory(0, read));
            to.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // One side reset or the other direction already closed both: close both.
            from.Close();
            to.Close();
        }
    }
}
