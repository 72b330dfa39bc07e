using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// <see cref="IBalanceService"/> over the cabinet API: balance, history, top-up invoices and
/// payment checks. The money itself moves on the payment system's page, never here.
/// </summary>
public sealed class BedolagaBalanceService : IBalanceService
{
    /// <summary>
    /// Only the first page of the history is shown.
    /// </summary>
    private const int TransactionsPerPage = 20;

    private IBedolagaCabinetApi _api;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BedolagaBalanceService(IBedolagaCabinetApi api) => _api = api;

    public bool IsAvailable => true;
    public event EventHandler? Changed;

    public async Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken)
        => (await _api.GetBalanceAsync(cancellationToken).ConfigureAwait(false)).BalanceKopeks;

    public async Task<IReadOnlyList<BalanceTransaction>> GetTransactionsAsync(CancellationToken cancellationToken)
    {
        var page = await _api.GetTransactionsAsync(TransactionsPerPage, cancellationToken).ConfigureAwait(false);
        return (page.Items ?? [])
            .Select(t => new BalanceTransaction(t.Type, t.AmountKopeks, t.Description, t.CreatedAt))
            .ToList();
    }

    public async Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken)
    {
        var methods = await _api.GetPaymentMethodsAsync(cancellationToken).ConfigureAwait(false);
        // Methods the cabinet lists as switched off are not offered at all.
        return methods
            .Where(m => m.IsAvailable)
            .Select(m => new PaymentMethod(
                m.Id,
                m.Name,
                m.Description,
                m.MinAmountKopeks,
                m.MaxAmountKopeks,
                (m.Options ?? []).Select(o => new PaymentOption(o.Id, o.Name)).ToList(),
                m.QuickAmounts ?? []))
            .ToList();
    }

    public async Task<TopUpInvoice> CreateTopUpAsync(
        PaymentMethod method, PaymentOption? option, long amountKopeks, CancellationToken cancellationToken)
    {
        // Cheap against double click: a second invoice while one is being created is refused.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new BillingException(BillingError.Busy);

        try
        {
            TopUpResultDto result;
            try
            {
                // Not cancellable once sent, like the other mutations: a dropped request could
                // leave an invoice the client never learns about.
                result = await _api.CreateTopUpAsync(amountKopeks, method.Id, option?.Id, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (BedolagaApiException ex) when (!ex.IsTransient)
            {
                var (code, message) = BedolagaErrorDetail.Parse(ex.Detail);
                throw new BillingException(BillingError.Rejected, message ?? code);
            }
            catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException or TaskCanceledException)
            {
                // The invoice may or may not exist now; the pending list will tell.
                throw new BillingException(BillingError.Unknown);
            }

            // No usable checkout address gives a null URL; the caller offers the cabinet instead.
            return new TopUpInvoice(
                result.PaymentId,
                Uri.TryCreate(result.PaymentUrl, UriKind.Absolute, out var url) ? url : null,
                result.AmountKopeks);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<PendingPayment>> GetPendingPaymentsAsync(CancellationToken cancellationToken)
    {
        var list = await _api.GetPendingPaymentsAsync(cancellationToken).ConfigureAwait(false);
        return (list.Items ?? []).Select(Map).ToList();
    }

    public async Task<PendingPayment> CheckPaymentAsync(PendingPayment payment, CancellationToken cancellationToken)
    {
        var check = await _api.CheckPaymentAsync(payment.Method, payment.Id, cancellationToken).ConfigureAwait(false);
        // Without a payment in the answer the state is unchanged.
        var updated = check.Payment is { } dto ? Map(dto) : payment;
        // A payment that just turned paid has credited the balance.
        if (updated.IsPaid && !payment.IsPaid)
            Changed?.Invoke(this, EventArgs.Empty);
        return updated;
    }

    private static PendingPayment Map(PendingPaymentDto p) =>
        new(p.Id,
            p.Method,
            p.MethodDisplay,
            p.AmountKopeks,
            p.StatusText,
            p.IsPaid,
            p.IsCheckable,
            p.CreatedAt,
            Uri.TryCreate(p.PaymentUrl, UriKind.Absolute, out var url) ? url : null);
}
