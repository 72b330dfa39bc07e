/*
 * Store calls hand data forward: a fetched catalog feeds a quote for one tariff and period, and
 * that confirmed quote is what a purchase takes.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public interface IStoreService
{
    bool IsAvailable { get; }
    event EventHandler Changed;
    Task<StoreCatalog> GetCatalogAsync(CancellationToken cancellationToken);
    Task<TariffQuote> QuoteAsync(StoreCatalog catalog, StoreTariff tariff, StorePeriod period, CancellationToken cancellationToken);
    Task<TariffPurchaseResult> PurchaseAsync(TariffQuote confirmed, CancellationToken cancellationToken);
}
