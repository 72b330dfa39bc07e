using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Subscriptions;

/// <summary>
/// Bedolaga server list as seen through a share link.
/// Parsed configs are kept per server id for the engine.
/// </summary>
public sealed class SubscriptionServerCatalog : IServerCatalog
{
    private IBedolagaCabinetApi api;
    private ISubscriptionFeed feed;
    private ISubscriptionParser parser;
    private readonly Lock _sync = new();
    private Task<IReadOnlyList<VpnServer>>? _inFlight;
    private IReadOnlyDictionary<string, SubscriptionEntry> _entries =
        new Dictionary<string, SubscriptionEntry>();

    public SubscriptionServerCatalog(IBedolagaCabinetApi api, ISubscriptionFeed feed, ISubscriptionParser parser)
    {
        this.api = api;
        this.feed = feed;
        this.parser = parser;
    }

    public bool IsAvailable => true;

    public Task<IReadOnlyList<VpnServer>> GetServersAsync(CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<VpnServer>> shared;
        lock (_sync)
        {
            // Concurrent callers share one load; a new load starts only after the previous one has
            // cleared the slot.
            shared = _inFlight ??= LoadSharedAsync();
        }
        // Callers await a shared fetch without owning its lifetime: one caller's cancellation must not
        // abort the panel for everyone else.
        return shared.WaitAsync(cancellationToken);
    }

    public bool TryGetEngineProfile(string serverId, out object? profile)
    {
        // Reads the dictionary reference Publish last swapped in, so a reader sees either the old
        // set or the new one, never a partial one.
        var found = _entries.TryGetValue(serverId, out var entry);
        profile = entry?.EngineProfile;
        return found;
    }

    private async Task<IReadOnlyList<VpnServer>> LoadSharedAsync()
    {
        // Detach from the caller: a synchronous failure inside LoadAsync would otherwise clear
        // _inFlight before GetServersAsync stores the task, leaving every later refresh with
        // the same failed task.
        await Task.Yield();
        try
        {
            // CancellationToken.None because the shared load outlives any single caller; each
            // caller cancels only its own WaitAsync.
            return await LoadAsync(CancellationToken.None);
        }
        finally
        {
            // Clearing on both success and failure means the next call always fetches afresh;
            // results are never cached here.
            lock (_sync) { _inFlight = null; }
        }
    }

    private async Task<IReadOnlyList<VpnServer>> LoadAsync(CancellationToken cancellationToken)
    {
        var url = await GetLinkAsync(cancellationToken);
        // The JSON variant is tried first; any non-policy failure there falls through to the base
        // link.
        var json = await TryJsonAsync(url, cancellationToken);
        if (json is not null)
        {
            return Publish(json);
        }
        string text;
        try
        {
            text = await feed.DownloadAsync(url, cancellationToken);
        }
        catch (HttpRequestException ex) when (SubscriptionFeedClient.IsBlocked(ex))
        {
            // An SSRF block is policy, not a network failure.
            throw new ServerCatalogException(ServerCatalogError.InsecureLink, ex);
        }
        // A timeout is a network failure; a cancellation by the caller is not.
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            throw new ServerCatalogException(ServerCatalogError.Network, ex);
        }
        // Whitespace-only bodies are refused before parsing so they never replace the list with
        // nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ServerCatalogException(ServerCatalogError.EmptyResponse);
        }
        var result = parser.Parse(text);
        if (result.Format is not (SubscriptionFormat.Links or SubscriptionFormat.XrayJson))
        {
            throw new ServerCatalogException(ServerCatalogError.UnsupportedFormat);
        }
        return Publish(result);
    }

    /// <summary>
    /// Some panels serve Xray-JSON profiles from <c>{sub}/json</c>; fall back to the base link when the
    /// panel does not expose one. An SSRF block still aborts everything.
    /// </summary>
    private async Task<SubscriptionParseResult?> TryJsonAsync(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            var text = await feed.DownloadAsync(new Uri(url.AbsoluteUri.TrimEnd('/') + "/json"), cancellationToken);
            var parsed = parser.Parse(text);
            // An XrayJson result without entries, or any other format, counts as "no JSON
            // endpoint".
            return parsed is { Format: SubscriptionFormat.XrayJson, Entries.Count: > 0 } ? parsed : null;
        }
        catch (HttpRequestException ex) when (SubscriptionFeedClient.IsBlocked(ex))
        {
            throw new ServerCatalogException(ServerCatalogError.InsecureLink, ex);
        }
        catch (HttpRequestException ex) when (!SubscriptionFeedClient.IsBlocked(ex))
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private IReadOnlyList<VpnServer> Publish(SubscriptionParseResult result)
    {
        // An envelope with messages and no profiles is a panel refusing this device:
        // surface its words to the user instead of a generic failure, and keep the previously
        // imported servers since no refresh may replace a working list with nothing.
        if (result.Entries.Count > 0 && !result.Entries.Any(IsRealServer))
        {
            // At most three distinct non-empty remarks are shown, joined by " · ".
            var messages = result.Entries.Select(e => e.Remarks.Trim()).Where(r => r.Length > 0).Distinct().Take(3);
            throw new ServerCatalogException(ServerCatalogError.PanelMessage, null, string.Join(" · ", messages));
        }

        var entries = new Dictionary<string, SubscriptionEntry>();
        var servers = new List<VpnServer>();
        foreach (var entry in result.Entries.Where(IsRealServer))
        {
            var id = StableId(entry);
            var suffix = 2;
            // Identical entries collide on the hash; later ones become id-2, id-3 in input order,
            // so ids stay stable only while that order does.
            while (entries.ContainsKey(id))
            {
                id = $"{StableId(entry)}-{suffix}";
                suffix++;
            }
            var (country, city, name) = ServerRemark.Parse(entry.Remarks);
            entries[id] = entry;
            // With no city in the remark, the host address stands in as the location.
            servers.Add(new VpnServer(id, country, name, city.Length > 0 ? city : entry.Address,
                ServerSource.Bedolaga, entry.Label));
        }
        // The dictionary is fully built before being published, so lookups never see it
        // half-filled.
        _entries = entries;
        return servers;
    }

    private async Task<Uri> GetLinkAsync(CancellationToken cancellationToken)
    {
        var details = await api.GetConnectionLinkAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(details.SubscriptionUrl))
        {
            // Without a plain link, say why: the panel hides it, offers only the Happ crypto link, or
            // there is no subscription at all.
            throw new ServerCatalogException(details.HideLink ? ServerCatalogError.LinkHidden
                : !string.IsNullOrWhiteSpace(details.HappCryptoLink) ? ServerCatalogError.CryptoLinkOnly
                : ServerCatalogError.NoSubscription);
        }
        if (!Uri.TryCreate(details.SubscriptionUrl, UriKind.Absolute, out var uri))
        {
            throw new ServerCatalogException(ServerCatalogError.InsecureLink);
        }
        return uri;
    }

    /// <summary>
    /// An entry is real when it names a valid port and a host that is not a private address literal.
    /// </summary>
    private static bool IsRealServer(SubscriptionEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Address) || entry.Port <= 0 || entry.Port > 65535)
        {
            return false;
        }
        // Brackets are stripped so an IPv6 literal like "[fd00::1]" parses and is checked; host
        // names pass here and are checked at connect time.
        return !System.Net.IPAddress.TryParse(entry.Address.Trim('[', ']'), out var address)
            || SubscriptionFeedClient.IsPublic(address);
    }

    private static string StableId(SubscriptionEntry entry)
    {
        var raw = $"{entry.Protocol}|{entry.Address}|{entry.Port}|{entry.Remarks}";
        // 16 hex characters keep the first 64 bits of the SHA-256 hash.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).AsSpan(0, 16).ToString();
    }
}
