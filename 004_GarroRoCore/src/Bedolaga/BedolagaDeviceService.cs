/*
 * Lists the account's devices and sells extra device slots through the cabinet API, raising
 * Changed after a deletion or a completed purchase. GetDevicesAsync turns the API device records
 * into DeviceInfo values and marks the one whose hwid matches the hwid given at construction. A
 * purchase first gets a fresh offer from QuoteAsync and compares it with the confirmed quote. It
 * then checks the balance and makes the charging call. A transient failure of that call is settled
 * by ReconcileAsync, which reads the subscription's device limit. The semaphore lets only one
 * purchase run at a time per instance.
 */
using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// Device list and device-slot purchases through the site profile and site balance.
/// </summary>
public sealed class BedolagaDeviceService : IDeviceService
{
    private IBedolagaCabinetApi _api;
    private string _hwid;
    /// <summary>
    /// Has a single permit. PurchaseAsync takes it with a zero timeout, so a second concurrent call
    /// fails with Busy instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _purchaseGate = new(1, 1);

    public BedolagaDeviceService(IBedolagaCabinetApi api, string currentHwid)
    {
        _api = api;
        _hwid = currentHwid;
    }

    public bool IsAvailable => true;
    public event EventHandler? Changed;

    public async Task<DeviceList> GetDevicesAsync(CancellationToken cancellationToken)
    {
        var response = await _api.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        // A null device array becomes empty, and entries with a blank hwid are dropped. The
        // display name falls back from local name to model to platform to a localized placeholder,
        // skipping blank or "Unknown" values. The current-device match ignores case.
        var devices = (response.Devices ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d.Hwid))
            .Select(d => new DeviceInfo(
                d.Hwid,
                Known(d.LocalName) ?? Known(d.DeviceModel) ?? Known(d.Platform) ?? Strings.DeviceUnnamed,
                Known(d.Platform),
                ParseDate(d.CreatedAt),
                string.Equals(d.Hwid, _hwid, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The total is never below the number of devices kept. For example, a reported total of 2
        // with 3 usable entries gives 3.
        return new DeviceList(devices, Math.Max(response.Total, devices.Count), response.DeviceLimit);
    }

    public async Task DeleteAsync(string hwid, CancellationToken cancellationToken)
    {
        await _api.DeleteDeviceAsync(hwid, cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public async Task<DeviceSlotOffer> QuoteAsync(int count, CancellationToken cancellationToken)
    {
        var dto = await _api.GetDevicePriceAsync(count, cancellationToken).ConfigureAwait(false);
        // An offer needs Available plus both a total price and a current limit. If any is missing,
        // the reason branch below is used.
        if (dto.Available && dto.TotalPriceKopeks is { } total && dto.CurrentDeviceLimit is { } limit)
        {
            var quote = new DeviceSlotQuote(
                count,
                total,
                dto.PricePerDeviceKopeks ?? total / Math.Max(1, count),
                limit,
                dto.MaxDeviceLimit,
                dto.CanAdd,
                dto.DaysLeft ?? 0,
                dto.DiscountPercent);
            return new DeviceSlotOffer(quote, null);
        }

        // Not available → the site message as the reason.
        return new DeviceSlotOffer(null, dto.Reason ?? Strings.DevicesBuyUnavailable);
    }

    public async Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken)
    {
        var balance = await _api.GetBalanceAsync(cancellationToken).ConfigureAwait(false);
        return balance.BalanceKopeks;
    }

    public async Task<DeviceSlotPurchase> PurchaseAsync(
        DeviceSlotQuote confirmed,
        CancellationToken cancellationToken)
    {
        // Cheap against double click.
        if (!await _purchaseGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new DevicePurchaseException(DevicePurchaseError.Busy);
        }

        try
        {
            // Check the current offer before charging.
            var offer = await QuoteAsync(confirmed.Count, cancellationToken).ConfigureAwait(false);
            if (offer.Quote is not { } fresh)
            {
                throw new DevicePurchaseException(DevicePurchaseError.Rejected, detail: offer.UnavailableReason);
            }

            // Only the total price and current limit are compared, so other fields of the fresh
            // quote may differ without stopping the purchase.
            if (fresh.TotalPriceKopeks != confirmed.TotalPriceKopeks
                || fresh.CurrentLimit != confirmed.CurrentLimit)
            {
                throw new DevicePurchaseException(DevicePurchaseError.PriceChanged, newQuote: fresh);
            }

            var balance = await GetBalanceKopeksAsync(cancellationToken).ConfigureAwait(false);
            if (balance < fresh.TotalPriceKopeks)
            {
                throw new DevicePurchaseException(
                    DevicePurchaseError.InsufficientFunds,
                    balanceKopeks: balance);
            }

            // Charging request is non-cancellable; after the attempt the state is verified.
            DevicePurchaseResultDto result;
            try
            {
                // Passes None so that caller cancellation cannot abandon a charge partway through.
                result = await _api.PurchaseDevicesAsync(confirmed.Count, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (BedolagaApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                // Fresh "is it affordable" check above is a cheap pre-check; the site is the source of truth.
                throw new DevicePurchaseException(
                    DevicePurchaseError.InsufficientFunds,
                    detail: ex.Detail,
                    balanceKopeks: balance);
            }
            catch (BedolagaApiException ex) when (!ex.IsTransient)
            {
                // The filters are tested in order, so a 402 response has already become
                // InsufficientFunds. Any other non-transient API error becomes Rejected.
                throw new DevicePurchaseException(DevicePurchaseError.Rejected, detail: ex.Detail);
            }
            catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
            {
                // Transient API errors, network failures and timeouts leave the charge outcome
                // unknown. The result therefore comes from checking the site rather than from an
                // exception.
                return await ReconcileAsync(confirmed).ConfigureAwait(false);
            }

            Changed?.Invoke(this, EventArgs.Empty);
            return new DeviceSlotPurchase(
                PurchaseOutcome.Completed,
                result.NewDeviceLimit,
                result.PriceKopeks,
                result.BalanceKopeks);
        }
        finally
        {
            // Runs on every path once the permit is held, including the reconcile return. A failed
            // acquisition throws before the try, so nothing is released without being acquired.
            _purchaseGate.Release();
        }
    }

    private async Task<DeviceSlotPurchase> ReconcileAsync(DeviceSlotQuote confirmed)
    {
        try
        {
            // The site is the source of truth: has the limit actually grown?
            var status = await _api.GetSubscriptionAsync(CancellationToken.None).ConfigureAwait(false);
            // The purchase counts as completed only if the limit reached the confirmed limit plus
            // the count. For example, limit 3 buying 2 needs 5 or more. The charge and balance are
            // not known here, so they are null.
            if (status.Subscription?.DeviceLimit is { } newLimit
                && newLimit >= confirmed.CurrentLimit + confirmed.Count)
            {
                Changed?.Invoke(this, EventArgs.Empty);
                return new DeviceSlotPurchase(
                    PurchaseOutcome.Completed,
                    NewLimit: newLimit,
                    ChargedKopeks: null,
                    BalanceKopeks: null);
            }
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
        {
            // Could not verify either — the interpretation stays "status unknown".
        }

        // Reached when the limit is missing or too small, or when the check itself failed.
        return new DeviceSlotPurchase(PurchaseOutcome.Unknown, null, null, null);
    }

    /// <summary>
    /// Returns the trimmed text, or null for blank text or "Unknown" in any letter case.
    /// </summary>
    private static string? Known(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();

    /// <summary>
    /// Parses with the invariant culture. A string without an offset is taken as UTC, and the
    /// result is adjusted to UTC. Null or unparsable input gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;
}
