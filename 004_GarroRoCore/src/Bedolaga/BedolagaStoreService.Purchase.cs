using GarroRo.Core.Domain;

namespace GarroRo.Core.Bedolaga;

public sealed partial class BedolagaStoreService
{
    /// <summary>
    /// Покупка по подтверждённой котировке. Списание не отменяется; если ответ потерян,
    /// исход сверяется с подпиской, а ключ идемпотентности остаётся за этой покупкой.
    /// </summary>
    public async Task<TariffPurchaseResult> PurchaseAsync(TariffQuote confirmed, CancellationToken cancellationToken)
    {
        // Cheap against double click.
        if (!await _gate.WaitAsync(0, cancellationToken))
            throw new BillingException(BillingError.Busy);

        try
        {
            var key = (confirmed.Tariff.Id, confirmed.Period.Days);

            // A server-priced quote is priced again: the charge must be what the user confirmed.
            if (confirmed.FromPreview
                && (await _store.PreviewTariffAsync(confirmed.Tariff.Id, confirmed.Period.Days, cancellationToken))?.TotalKopeks != confirmed.TotalKopeks)
                throw new BillingException(BillingError.PriceChanged);

            // The subscription before the charge is what a lost answer is reconciled against.
            var before = (await _cabinet.GetSubscriptionAsync(cancellationToken)).Subscription;

            TariffPurchaseResultDto result;
            try
            {
                // CancellationToken.None: once sent, the charge may already have happened.
                result = await _store.PurchaseTariffAsync(
                    confirmed.CheckoutId, confirmed.Tariff.Id, confirmed.Period.Days, CancellationToken.None);
            }
            catch (BedolagaApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                throw new BillingException(BillingError.InsufficientFunds, BedolagaErrorDetail.Parse(ex.Detail).Message,
                    confirmed.BalanceKopeks);
            }
            catch (BedolagaApiException ex) when (!ex.IsTransient)
            {
                var (code, message) = BedolagaErrorDetail.Parse(ex.Detail);
                throw new BillingException(BillingError.Rejected, message ?? code);
            }
            catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
            {
                // Исход неизвестен: следующая котировка того же тарифа и срока получит тот же ключ.
                _unsettled[key] = confirmed.CheckoutId;
                return await ReconcileAsync(key, before);
            }

            if (!result.Success)
                throw new BillingException(BillingError.Rejected, result.Message);

            return Settled(key, new TariffPurchaseResult(PurchaseOutcome.Completed, result.ChargedAmount, result.Message));
        }
        finally
        {
            _gate.Release();
        }
    }
}
