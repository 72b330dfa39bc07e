/*
 * Wraps a VpnServer as one row of the server list, exposing its location and protocol text. It
 * also turns an assignable latency into display text, a 0–4 signal level and three tone flags.
 * Every latency-derived property is computed on read, so only the change notifications on
 * LatencyMs keep bindings current. Matches filters rows against a search query.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;

namespace GarroRo.Core.ViewModels;

/// <summary>One row of the server list.</summary>
public sealed partial class ServerItemViewModel : ObservableObject
{
    /// <summary>
    /// Every property computed from LatencyMs is listed here so bindings refresh when it changes; a
    /// new derived property must be added to this list as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(LatencyText),
        nameof(SignalLevel),
        nameof(HasLatency),
        nameof(IsLatencyGood),
        nameof(IsLatencyFair),
        nameof(IsLatencyPoor))]
    private int? _latencyMs;

    [ObservableProperty]
    private bool _isSelected;

    public ServerItemViewModel(VpnServer server)
    {
        Server = server;
    }

    public VpnServer Server { get; }

    public string CountryCode => Server.CountryCode;

    public string CountryName => Server.CountryName;

    public string City => Server.City;

    public string ProtocolText => Server.Protocol;

    public bool HasProtocol => !string.IsNullOrEmpty(Server.Protocol);

    public bool HasLatency => LatencyMs is not null;

    public string LatencyText => DisplayFormat.Latency(LatencyMs);

    /// <summary>Signal bars: 0 when unknown, 4 under 80 ms, 3 under 150 ms, 2 under 300 ms, otherwise 1.</summary>
    public int SignalLevel => LatencyMs switch
    {
        null => 0,
        < 80 => 4,
        < 150 => 3,
        < 300 => 2,
        _ => 1,
    };

    /// <summary>
    /// Covers levels 3 and 4, i.e. latency under 150 ms; unknown latency (level 0) sets none of the
    /// three flags.
    /// </summary>
    public bool IsLatencyGood => SignalLevel is >= 3;

    public bool IsLatencyFair => SignalLevel == 2;

    public bool IsLatencyPoor => SignalLevel == 1;

    /// <summary>Search filter: country, city, protocol and country-code matching (case-insensitive).</summary>
    public bool Matches(string query)
    {
        // An empty or whitespace-only query keeps every row visible.
        if (string.IsNullOrWhiteSpace(query))
            return true;
        string needle = query.Trim();
        // Name and city use culture-aware substring matching, protocol uses ordinal matching and a
        // null protocol never matches, while the country code must equal the whole trimmed query.
        // For example, " d " trims to "d", which does not match code "DE".
        return CountryName.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
            || City.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
            || (Server.Protocol?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
            || CountryCode.Equals(needle, StringComparison.OrdinalIgnoreCase);
    }
}
