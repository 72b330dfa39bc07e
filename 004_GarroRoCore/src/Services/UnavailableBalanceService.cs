/*
 * Balance service that reports itself unavailable, while every data and payment call throws
 * NotSupportedException. IsAvailable must therefore be checked before calling anything.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableBalanceService : IBalanceService
{
    public bool IsAvailable => false;
    /// <summary>
    /// The empty accessors drop subscriptions, so Changed never fires and no handler is kept.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    /// <summary>
    /// These methods are not async, so each throws at the call site before any Task exists, not
    /// when a Task is awaited.
    /// </summary>
    public Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<IReadOnlyList<BalanceTransaction>> GetTransactionsAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<TopUpInvoice> CreateTopUpAsync(PaymentMethod method, PaymentOption? option,
        long amountKopeks, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<IReadOnlyList<PendingPayment>> GetPendingPaymentsAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<PendingPayment> CheckPaymentAsync(PendingPayment payment,
        CancellationToken cancellationToken)
        => throw new NotSupportedException();
}
