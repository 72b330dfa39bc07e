/*
 * Adapts the Bedolaga store API to IStoreService. GetCatalogAsync turns the backend's purchase
 * options into a StoreCatalog. QuoteAsync checks StorePolicy, then prices the chosen tariff and
 * period through PriceAsync, using the backend preview or, failing that, the catalog price, and
 * attaches an idempotency key. ReconcileAsync compares a subscription snapshot taken before a
 * purchase with a fresh one to decide whether the purchase completed. The shared state is
 * _unsettled: QuoteAsync reads keys from it, and Settled removes the entry and raises Changed.
 */
using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// <see cref="IStoreService"/> поверх API магазина Bedolaga
/// (<see cref="IBedolagaStoreApi"/>): каталог тарифов, предпросмотр цены и покупка.
/// </summary>
public sealed partial class BedolagaStoreService : IStoreService
{
    private IBedolagaStoreApi _store;
    private IBedolagaCabinetApi _cabinet;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Незавершённые покупки: ключ — (тариф, срок), значение — ключ идемпотентности,
    /// который переиспользуется, пока покупка не завершена.
    /// </summary>
    private readonly Dictionary<(int Tariff, int Period), Guid> _unsettled = new();

    public BedolagaStoreService(IBedolagaStoreApi store, IBedolagaCabinetApi cabinet)
    {
        _store = store;
        _cabinet = cabinet;
    }

    public bool IsAvailable => true;

    public event EventHandler? Changed;

    public async Task<StoreCatalog> GetCatalogAsync(CancellationToken cancellationToken)
    {
        var options = await _store.GetPurchaseOptionsAsync(cancellationToken);
        // Only the sales mode "tariffs", in any letter case, yields tariffs; any other mode
        // returns an empty list with TariffsMode false.
        var isTariffs = string.Equals(options.SalesMode, "tariffs",
            StringComparison.OrdinalIgnoreCase);
        var tariffs = isTariffs
            ? (options.Tariffs ?? Array.Empty<TariffDto>()).Select(Map).ToList()
            : new List<StoreTariff>();
        return new StoreCatalog(
            TariffsMode: isTariffs,
            Tariffs: tariffs,
            BalanceKopeks: options.BalanceKopeks,
            HasSubscription: options.HasSubscription,
            SubscriptionStatus: options.SubscriptionStatus,
            CurrentTariffId: options.CurrentTariffId);
    }

    /// Незавершённая покупка того же тарифа и срока получает прежний ключ
    /// идемпотентности, иначе — новый.
    public async Task<TariffQuote> QuoteAsync(
        StoreCatalog catalog, StoreTariff tariff, StorePeriod period,
        CancellationToken cancellationToken)
    {
        // A quote exists only when the policy says Buy and the period has a positive price;
        // otherwise QuoteUnavailable is thrown before any network call.
        var action = StorePolicy.ActionFor(catalog, tariff);
        if (action != StoreAction.Buy || period.PriceKopeks <= 0)
            throw new BillingException(BillingError.QuoteUnavailable);

        var (total, discount, balance, fromPreview) = await PriceAsync(catalog, tariff, period, cancellationToken);
        // While the (tariff, period) pair is still in _unsettled, a repeated quote carries the
        // same Guid, so a retried purchase is recognised by the backend; after Settled removes it,
        // the next quote gets a fresh Guid.
        var key = _unsettled.TryGetValue((tariff.Id, period.Days), out var existing) ? existing : Guid.NewGuid();
        return new TariffQuote(tariff, period, total, discount, balance,
            fromPreview, key);
    }

    /// <summary>
    /// Цена для котировки: preview бэкенда, если он ответил; иначе — цена периода
    /// из каталога, а скидка — разница между исходной и текущей ценой периода
    /// (только без активной подписки).
    /// </summary>
    private async Task<(long Total, long Discount, long Balance, bool FromPreview)> PriceAsync(
        StoreCatalog catalog, StoreTariff tariff, StorePeriod period,
        CancellationToken cancellationToken)
    {
        TariffPreviewDto? preview;
        try
        {
            // Transient and auth-rejected API errors are not caught here and reach the caller
            // unchanged.
            preview = await _store.PreviewTariffAsync(tariff.Id, period.Days, cancellationToken);
        }
        catch (BedolagaApiException ex) when (!ex.IsTransient && !ex.IsAuthRejected)
        {
            // Известный отказ сервера: показываем его сообщение, а без него — код.
            var (code, message) = BedolagaErrorDetail.Parse(ex.Detail);
            // A JSON detail such as {"code":"x"} with no message yields "x"; a non-JSON detail is
            // passed through raw as the message.
            throw new BillingException(BillingError.PlanUnavailable, message ?? code);
        }

        if (preview is not null)
            return (preview.TotalKopeks, preview.DiscountKopeks, preview.BalanceKopeks, true);

        // When the backend gives no preview and a subscription is active, the catalog price is not
        // used; the quote fails with IncompatiblePlanChange.
        if (catalog.HasSubscription)
            throw new BillingException(BillingError.IncompatiblePlanChange);
        // Example: original 50000 and price 40000 give a discount of 10000; a null original, or
        // one not above the price, gives 0.
        var discount = period.OriginalPriceKopeks is { } original && original > period.PriceKopeks
            ? original - period.PriceKopeks
            : 0;
        // The balance comes from the catalog snapshot, not the backend, and FromPreview is false.
        return (period.PriceKopeks, discount, catalog.BalanceKopeks, false);
    }

    /// <summary>
    /// Сверка подписки после покупки: появилась подписка, продлился срок, сменился
    /// тариф или подписка стала активной — покупка завершена. Иначе исход неизвестен.
    /// </summary>
    private async Task<TariffPurchaseResult> ReconcileAsync(
        (int Tariff, int Period) key, SubscriptionDto? before)
    {
        try
        {
            // Reads with CancellationToken.None, so the caller cannot cancel this check.
            var after = (await _cabinet.GetSubscriptionAsync(CancellationToken.None)).Subscription;
            // A missing subscription after the purchase never counts as a change; any subscription
            // counts when there was none before.
            var changed = after is not null && (before is null
                || after.EndDate > before.EndDate
                || !string.Equals(after.TariffName, before.TariffName, StringComparison.Ordinal)
                || (after.IsActive && !before.IsActive));
            if (changed)
                return Settled(key, new TariffPurchaseResult(PurchaseOutcome.Completed, null, null));
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException
            or TaskCanceledException)
        {
            // подписку прочитать не удалось — исход покупки неизвестен
        }
        // An Unknown result leaves the _unsettled entry in place, so the next quote for the pair
        // reuses its idempotency key.
        return new TariffPurchaseResult(PurchaseOutcome.Unknown, null, null);
    }

    private TariffPurchaseResult Settled((int Tariff, int Period) key, TariffPurchaseResult result)
    {
        _unsettled.Remove(key);
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>
    /// Empty descriptions become null, unlimited tariffs lose their traffic label, and blank or
    /// null server names are dropped. Periods with Days ≤ 0 are removed and the rest are sorted by
    /// days, so 90, 0, 30 becomes 30, 90.
    /// </summary>
    private static StoreTariff Map(TariffDto t) =>
        new(Id: t.Id,
            Name: t.Name,
            Description: string.IsNullOrWhiteSpace(t.Description) ? null : t.Description.Trim(),
            IsHighlighted: t.IsHighlighted,
            TrafficLabel: t.IsUnlimitedTraffic ? null : t.TrafficLimitLabel,
            IsUnlimitedTraffic: t.IsUnlimitedTraffic,
            DeviceLimit: t.DeviceLimit,
            ServersCount: t.ServersCount,
            ServerNames: (t.Servers ?? Array.Empty<TariffServerDto>())
                .Select(s => s.Name).OfType<string>().Where(n => n.Length > 0).ToList(),
            Periods: (t.Periods ?? Array.Empty<TariffPeriodDto>())
                .Where(p => p.Days > 0)
                .OrderBy(p => p.Days)
                .Select(p => new StorePeriod(
                    Days: p.Days,
                    Label: p.Label ?? string.Empty,
                    PriceKopeks: p.PriceKopeks,
                    PricePerMonthKopeks: p.PricePerMonthKopeks,
                    IsHighlighted: p.IsHighlighted,
                    OriginalPriceKopeks: p.OriginalPriceKopeks,
                    DiscountPercent: p.DiscountPercent))
                .ToList(),
            IsCurrent: t.IsCurrent,
            IsAvailable: t.IsAvailable,
            IsDaily: t.IsDaily);
}
