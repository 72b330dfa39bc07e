/*
 * Store service that reports itself unavailable. Catalog, quote and purchase calls all throw
 * NotSupportedException synchronously.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableStoreService : IStoreService
{
    public bool IsAvailable => false;
    /// <summary>
    /// The empty accessors mean Changed never fires and no subscriber is held.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Task<StoreCatalog> GetCatalogAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<TariffQuote> QuoteAsync(StoreCatalog catalog, StoreTariff tariff,
        StorePeriod period, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<TariffPurchaseResult> PurchaseAsync(TariffQuote confirmed,
        CancellationToken cancellationToken)
        => throw new NotSupportedException();
}
