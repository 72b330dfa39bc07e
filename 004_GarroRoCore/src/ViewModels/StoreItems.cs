using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;

namespace GarroRo.Core.ViewModels;

/// <summary>Один тариф витрины с выбранным сроком оплаты и готовым действием.</summary>
public sealed partial class StoreTariffItem : ObservableObject
{
    public StoreTariffItem(StoreTariff tariff, StoreAction action)
    {
        Tariff = tariff;
        Action = action;
        // Period items keep a reference to this card, so they are built only after Tariff and
        // Action are set.
        Periods = new ObservableCollection<StorePeriodItem>(tariff.Periods.Select(p => new StorePeriodItem(this, p)));
        // The highlighted period is selected first, otherwise the first one. With no periods,
        // nothing is selected and SelectedPeriod stays null.
        Select(Periods.FirstOrDefault(p => p.IsHighlighted) ?? Periods.FirstOrDefault());
    }

    public StoreTariff Tariff { get; }
    public StoreAction Action { get; }
    public ObservableCollection<StorePeriodItem> Periods { get; }

    public string Name => Tariff.Name;
    public string Description => Tariff.Description;
    public bool HasDescription => !string.IsNullOrEmpty(Tariff.Description);
    public bool IsCurrent => Tariff.IsCurrent;
    public bool IsHighlighted => Tariff.IsHighlighted;

    public string TrafficText => Tariff.IsUnlimitedTraffic
        ? Strings.StoreUnlimitedTraffic
        : DisplayFormat.Format(Strings.StoreTraffic, Tariff.TrafficLabel ?? DisplayFormat.Missing);

    /// <summary>
    /// A missing or zero device limit hides the line; the value is returned as null, not as an
    /// empty string.
    /// </summary>
    public string? DevicesText => Tariff.DeviceLimit is { } d and > 0
        ? DisplayFormat.Format(Strings.StoreDevices, d, DisplayFormat.Devices(d))
        : null;

    /// <summary>
    /// Server names come before the count; for example, two names give "A · B" even when
    /// ServersCount is set.
    /// </summary>
    public string? ServersText => Tariff.ServerNames.Count > 0
        ? string.Join(" · ", Tariff.ServerNames)
        : Tariff.ServersCount is { } s and > 0
            ? DisplayFormat.Format(Strings.StoreServersCount, s)
            : null;

    /// <summary>
    /// Any action not listed falls back to the unavailable text.
    /// </summary>
    public string ActionText => Action switch
    {
        StoreAction.Buy => Strings.StoreBuy,
        StoreAction.Renew => Strings.StoreRenew,
        StoreAction.InCabinet => Strings.StoreInCabinet,
        _ => Strings.StoreUnavailable,
    };

    /// <summary>Подсказка к действию карточки.</summary>
    public string? ActionHint => Action switch
    {
        StoreAction.Renew => Strings.StoreHintRenew,
        StoreAction.InCabinet => Tariff.IsDaily ? Strings.StoreHintDaily : Strings.StoreHintSwitch,
        StoreAction.Unavailable => Strings.StoreHintUnavailable,
        _ => null,
    };

    /// <summary>
    /// Only Buy counts as the primary action.
    /// </summary>
    public bool IsPrimaryAction => Action == StoreAction.Buy;

    /// <summary>Выбранный на карточке срок.</summary>
    [ObservableProperty]
    private StorePeriodItem? _selectedPeriod;

    /// <summary>
    /// Passing null, or a period from another card, clears every IsSelected flag, and that value is
    /// stored as SelectedPeriod.
    /// </summary>
    public void Select(StorePeriodItem? period)
    {
        foreach (var item in Periods)
        {
            item.IsSelected = ReferenceEquals(item, period);
        }

        SelectedPeriod = period;
    }
}

/// <summary>Один срок оплаты тарифа на карточке магазина.</summary>
public sealed partial class StorePeriodItem : ObservableObject
{
    public StorePeriodItem(StoreTariffItem owner, StorePeriod period)
    {
        Owner = owner;
        Period = period;
        PeriodText = DisplayFormat.PeriodDays(period.Days);
        PriceText = DisplayFormat.Rubles(period.PriceKopeks);
        // Optional prices become empty strings rather than null, so bindings can test for
        // emptiness.
        OldPriceText = period.OriginalPriceKopeks is { } old ? DisplayFormat.Rubles(old) : string.Empty;
        PerMonthText = period.PricePerMonthKopeks is { } perMonth ? DisplayFormat.Rubles(perMonth) : string.Empty;
        // A discount of zero or less shows no text.
        DiscountText = period.DiscountPercent is { } d and > 0 ? DisplayFormat.Format(Strings.StoreDiscount, d) : string.Empty;
    }

    public StoreTariffItem Owner { get; }
    public StorePeriod Period { get; }
    public string PeriodText { get; }
    public string PriceText { get; }
    public string OldPriceText { get; }
    public string PerMonthText { get; }
    public string DiscountText { get; }
    public bool IsHighlighted => Period.IsHighlighted;

    [ObservableProperty]
    private bool _isSelected;
}
