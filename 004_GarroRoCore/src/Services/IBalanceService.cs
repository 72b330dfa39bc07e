using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>Cabinet wallet: balance, history, top-up and payment checks.</summary>
public interface IBalanceService
{
    bool IsAvailable { get; }

    /// <summary>
    /// Raised after a balance change so the shell can refresh the header
    /// balance without waiting for its next periodic poll.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// Balance in kopeks; 100 kopeks make one rouble.
    /// </summary>
    Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<BalanceTransaction>> GetTransactionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every enabled method and option with its current limits.
    /// </summary>
    Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Limits come from the method list; the amount is in kopeks.
    /// </summary>
    Task<TopUpInvoice> CreateTopUpAsync(
        PaymentMethod method, PaymentOption? option, long amountKopeks, CancellationToken cancellationToken);

    Task<IReadOnlyList<PendingPayment>> GetPendingPaymentsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns the updated state of the same payment; callers replace their copy.
    /// </summary>
    Task<PendingPayment> CheckPaymentAsync(PendingPayment payment, CancellationToken cancellationToken);
}
