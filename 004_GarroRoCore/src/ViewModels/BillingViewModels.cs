/*
 * Wraps billing domain objects in small view-model items that a UI can bind to directly. The
 * payment method and option items each keep their domain object and add an observable selection
 * flag. The amount, transaction and pending-payment items build their display text once, in the
 * constructor, so the text does not follow later changes to the source object.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;

namespace GarroRo.Core.ViewModels;

public sealed partial class PaymentMethodItem : ObservableObject
{
    public PaymentMethodItem(PaymentMethod method)
    {
        Method = method;
    }

    public PaymentMethod Method { get; }
    public string Name => Method.Name;
    public string Description => Method.Description;

    /// <summary>
    /// The toolkit generates a public IsSelected property from this field that raises change
    /// notifications, so bound views update when the selection changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class PaymentOptionItem : ObservableObject
{
    public PaymentOptionItem(PaymentOption option)
    {
        Option = option;
    }

    public PaymentOption Option { get; }
    public string Name => Option.Name;

    [ObservableProperty]
    private bool _isSelected;
}

public sealed class QuickAmountItem
{
    public QuickAmountItem(long kopeks)
    {
        Kopeks = kopeks;
        Text = DisplayFormat.Rubles(kopeks);
    }

    public long Kopeks { get; }
    public string Text { get; }
}

public sealed class TransactionItem
{
    public TransactionItem(BalanceTransaction transaction)
    {
        // Only a positive amount gets a leading "+". Zero gets no sign.
        AmountText = $"{(transaction.AmountKopeks > 0 ? "+" : string.Empty)}{DisplayFormat.Rubles(transaction.AmountKopeks)}";
        IsIncome = transaction.AmountKopeks > 0;
        // A null description falls back to the transaction type. An empty description is kept as
        // it is.
        Title = transaction.Description ?? transaction.Type;
        DateText = DisplayFormat.Date(transaction.CreatedAt);
    }

    public string AmountText { get; }
    public bool IsIncome { get; }
    public string Title { get; }
    public string DateText { get; }
}

public sealed class PendingPaymentItem
{
    public PendingPaymentItem(PendingPayment payment)
    {
        Payment = payment;
        AmountText = DisplayFormat.Rubles(payment.AmountKopeks);
        // Blank parts are dropped before joining, so a missing status gives "method · date" with
        // no doubled separator.
        Details = string.Join(" · ", new[] { payment.MethodName, payment.StatusText, DisplayFormat.Date(payment.CreatedAt) }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public PendingPayment Payment { get; }
    public string AmountText { get; }
    public string Details { get; }
    /// <summary>
    /// Payment needs both an unpaid state and a payment URL to open.
    /// </summary>
    public bool CanPay => !Payment.IsPaid && Payment.PaymentUrl is not null;
    public bool CanCheck => !Payment.IsPaid && Payment.IsCheckable;
}
