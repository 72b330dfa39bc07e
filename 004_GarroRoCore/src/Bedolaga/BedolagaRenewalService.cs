using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// <see cref="IRenewalService"/> over the cabinet API: the subscription is extended from the site
/// balance.
/// </summary>
public sealed class BedolagaRenewalService : IRenewalService
{
    private IBedolagaCabinetApi _api;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BedolagaRenewalService(IBedolagaCabinetApi api) => _api = api;

    public bool IsAvailable => true;

    public async Task<IReadOnlyList<RenewalOption>> GetOptionsAsync(CancellationToken cancellationToken)
    {
        var options = await _api.GetRenewalOptionsAsync(cancellationToken).ConfigureAwait(false);
        return options
            .Select(o => new RenewalOption(o.PeriodDays, o.PriceKopeks, o.DiscountPercent, o.OriginalPriceKopeks, o.IsHighlighted))
            .ToList();
    }

    public async Task<RenewalResult> RenewAsync(RenewalOption confirmed, CancellationToken cancellationToken)
    {
        // Cheap against double click.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new BillingException(BillingError.Busy);

        try
        {
            // The price the user confirmed must still be the cabinet's price for that period.
            var options = await GetOptionsAsync(cancellationToken).ConfigureAwait(false);
            if (options.FirstOrDefault(o => o.PeriodDays == confirmed.PeriodDays)?.PriceKopeks != confirmed.PriceKopeks)
                throw new BillingException(BillingError.PriceChanged);

            // The end date before the charge is what a lost answer is reconciled against.
            var before = (await _api.GetSubscriptionAsync(cancellationToken).ConfigureAwait(false)).Subscription?.EndDate;

            RenewResultDto result;
            try
            {
                // Non-cancellable once sent: the charge may already have happened.
                result = await _api.RenewAsync(confirmed.PeriodDays, CancellationToken.None).ConfigureAwait(false);
            }
            catch (BedolagaApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                throw new BillingException(BillingError.InsufficientFunds, BedolagaErrorDetail.Parse(ex.Detail).Message);
            }
            catch (BedolagaApiException ex) when (!ex.IsTransient)
            {
                var (code, message) = BedolagaErrorDetail.Parse(ex.Detail);
                throw new BillingException(BillingError.Rejected, message ?? code);
            }
            catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
            {
                return await ReconcileAsync(before).ConfigureAwait(false);
            }

            return new RenewalResult(PurchaseOutcome.Completed, result.NewEndDate, result.AmountPaidKopeks);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The site is the source of truth: a later end date than before the charge means the renewal
    /// went through. The amount charged stays unknown.
    /// </summary>
    private async Task<RenewalResult> ReconcileAsync(DateTimeOffset? before)
    {
        try
        {
            var after = (await _api.GetSubscriptionAsync(CancellationToken.None).ConfigureAwait(false)).Subscription?.EndDate;
            if (after > before || (after is not null && before is null))
                return new RenewalResult(PurchaseOutcome.Completed, after, null);
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
        {
            // Could not verify either — the outcome stays unknown.
        }

        return new RenewalResult(PurchaseOutcome.Unknown, null, null);
    }
}
