/*
 * Holds billing data as immutable records: top-up invoices, pending payments, renewal options and
 * results, payment methods and balance history. Every money amount is a whole number of kopeks
 * stored in a long. BillingException carries a BillingError code, with an optional detail and an
 * optional balance.
 */
using System;
using System.Collections.Generic;

namespace GarroRo.Core.Domain
{
    public sealed record TopUpInvoice(string PaymentId, Uri? PaymentUrl, long AmountKopeks);
    public sealed record PendingPayment(
        long Id,
        string Method,
        string MethodName,
        long AmountKopeks,
        string StatusText,
        bool IsPaid,
        bool IsCheckable,
        DateTimeOffset? CreatedAt,
        Uri? PaymentUrl);

    public sealed record RenewalOption(int PeriodDays, long PriceKopeks, int DiscountPercent, long? OriginalPriceKopeks, bool IsHighlighted);
    public sealed record RenewalResult(PurchaseOutcome Outcome, DateTimeOffset? NewEndDate, long? ChargedKopeks);

    /// <summary>A top-up method with its limits, its options and its suggested amounts.</summary>
    public sealed record PaymentMethod(
        string Id,
        string Name,
        string Description,
        long MinKopeks,
        long MaxKopeks,
        IReadOnlyList<PaymentOption> Options,
        IReadOnlyList<long> QuickAmountsKopeks);
    public sealed record PaymentOption(string Id, string Name);

    /// <summary>
    /// One line of the balance history; a positive amount is income, a negative one spending.
    /// </summary>
    public sealed record BalanceTransaction(string Type, long AmountKopeks, string? Description, DateTimeOffset? CreatedAt);

    public sealed class BillingException : Exception
    {
        /// <summary>
        /// The message includes the detail only when one is given. Without it, the text is "billing
        /// failure: X". With detail "d", it becomes "billing failure: X - d".
        /// </summary>
        public BillingException(BillingError error, string? detail = null, long? balanceKopeks = null)
            : base(detail is null ? $"billing failure: {error}" : $"billing failure: {error} - {detail}")
        {
            Error = error;
            Detail = detail;
            BalanceKopeks = balanceKopeks;
        }

        public BillingError Error { get; }
        public string? Detail { get; }
        /// <summary>
        /// Stays null unless the caller passes a balance to the constructor.
        /// </summary>
        public long? BalanceKopeks { get; }
    }
}
