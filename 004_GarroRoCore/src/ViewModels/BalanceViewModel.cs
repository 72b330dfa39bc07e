using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>
/// Balance: refill. The amount is typed in rubles and sent in kopeks, the payment system and
/// its options come from the API's own method list, the invoice is confirmed once and the
/// checkout is opened in a browser, which is where the user finishes the payment. If no
/// checkout link comes back, the personal cabinet is offered instead. Pending invoices stay in
/// the list with "Pay" and "Check".
/// </summary>
public sealed partial class BalanceViewModel : PageViewModel
{
    // How often and for how long the pending list is polled after a checkout was opened.
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    static readonly TimeSpan PollFor = TimeSpan.FromMinutes(10);

    // Used when the method has no quick amounts of its own; only values within the method's
    // limits are shown.
    static readonly long[] DefaultQuickAmounts = [10_000, 30_000, 50_000, 100_000];

    readonly IBalanceService _balance;
    readonly ISessionService _session;
    readonly IExternalLauncher _launcher;
    readonly ISupportService _support;
    readonly IUiDispatcher _dispatcher;

    CancellationTokenSource? _poll;

    public BalanceViewModel(
        IBalanceService balance, ISessionService session, IExternalLauncher launcher,
        ISupportService support, IUiDispatcher dispatcher) : base(AppPage.Balance)
    {
        _balance = balance;
        _session = session;
        _launcher = launcher;
        _support = support;
        _dispatcher = dispatcher;

        // Other surfaces can change the balance (a successful topup elsewhere, for instance).
        _balance.Changed += (_, _) => _dispatcher.Post(() => _ = RefreshCommand.ExecuteAsync(null));
    }

    public ObservableCollection<PaymentMethodItem> Methods { get; } = new();
    public ObservableCollection<PaymentOptionItem> Options { get; } = new();
    public ObservableCollection<QuickAmountItem> QuickAmounts { get; } = new();
    public ObservableCollection<PendingPaymentItem> Pending { get; } = new();
    public ObservableCollection<TransactionItem> Transactions { get; } = new();

    public string Title => Strings.NavBalance;
    public bool HasOptions => Options.Count > 0;
    public bool HasPending => Pending.Count > 0;
    public bool HasTransactions => Transactions.Count > 0;

    [ObservableProperty] public partial bool IsLoaded { get; set; }
    [ObservableProperty] public partial string Message { get; set; } = Strings.BalanceLoading;
    [ObservableProperty] public partial string BalanceText { get; set; } = DisplayFormat.Missing;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateInvoiceCommand))]
    public partial PaymentMethodItem? SelectedMethod { get; set; }

    [ObservableProperty] public partial PaymentOptionItem? SelectedOption { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateInvoiceCommand))]
    public partial string AmountText { get; set; } = string.Empty;

    [ObservableProperty] public partial string LimitsText { get; set; } = string.Empty;
    [ObservableProperty] public partial string? AmountError { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateInvoiceCommand), nameof(ConfirmInvoiceCommand), nameof(CancelInvoiceCommand))]
    public partial bool IsConfirming { get; set; }

    [ObservableProperty] public partial string ConfirmText { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateInvoiceCommand), nameof(ConfirmInvoiceCommand), nameof(CancelInvoiceCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial string? StatusMessage { get; set; }
    [ObservableProperty] public partial bool StatusIsError { get; set; }

    /// <summary>
    /// When the last topup produced no checkout link but the personal cabinet is configured, its
    /// link is offered instead.
    /// </summary>
    [ObservableProperty] public partial bool ShowCabinetLink { get; set; }

    public override void OnActivated() => _ = RefreshCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Without a bot account there is nothing to load.
        if (!_balance.IsAvailable)
        {
            SetMessage(Strings.CabinetNotConfigured);
            return;
        }

        try
        {
            // The session is checked before every load, so signing out elsewhere shows the
            // signed-out message on the next refresh; a failed lookup is a load error.
            if ((await _session.GetSessionAsync(cancellationToken)).State != SessionState.Authenticated)
            {
                SetMessage(Strings.BalanceSignedOut);
                return;
            }

            var balanceKopeks = await _balance.GetBalanceKopeksAsync(cancellationToken);
            BalanceText = DisplayFormat.Rubles(balanceKopeks);

            // Methods are loaded once per view model lifetime; later refreshes only update the
            // balance and the lists.
            if (Methods.Count == 0)
            {
                foreach (var method in await _balance.GetPaymentMethodsAsync(cancellationToken))
                    Methods.Add(new PaymentMethodItem(method));

                // Selecting the first method fills options, quick amounts and limits; with an
                // empty list everything is cleared.
                SelectMethod(Methods.FirstOrDefault());
            }

            await RefreshListsAsync(cancellationToken);
            IsLoaded = true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SetMessage(DisplayFormat.Format(Strings.BalanceLoadError, Detail(e)));
        }
    }

    [RelayCommand]
    private void SelectMethod(PaymentMethodItem? item)
    {
        foreach (var candidate in Methods)
            candidate.IsSelected = ReferenceEquals(candidate, item);
        SelectedMethod = item;

        Options.Clear();
        QuickAmounts.Clear();
        if (item is null)
        {
            LimitsText = string.Empty;
            return;
        }
        foreach (var option in item.Method.Options)
            Options.Add(new PaymentOptionItem(option));
        SelectOption(Options.FirstOrDefault());

        // A method's own quick amounts are used as given; only the default list is filtered to the
        // method's minimum and maximum.
        var amounts = item.Method.QuickAmountsKopeks.Count > 0
            ? item.Method.QuickAmountsKopeks
            : [.. DefaultQuickAmounts.Where(a => a >= item.Method.MinKopeks && a <= item.Method.MaxKopeks)];
        foreach (var amount in amounts.Take(6))
            QuickAmounts.Add(new QuickAmountItem(amount));

        LimitsText = DisplayFormat.Format(Strings.BalanceLimits,
            DisplayFormat.Rubles(item.Method.MinKopeks), DisplayFormat.Rubles(item.Method.MaxKopeks));
        // HasOptions is computed, so the view is told explicitly after Options changes.
        OnPropertyChanged(nameof(HasOptions));

        ValidateAmount();
    }

    [RelayCommand]
    private void SelectOption(PaymentOptionItem? item)
    {
        // Another method or option drops a pending confirmation, as editing the amount does.
        IsConfirming = false;
        foreach (var candidate in Options)
            candidate.IsSelected = ReferenceEquals(candidate, item);
        SelectedOption = item;
    }

    [RelayCommand]
    private void UseQuickAmount(QuickAmountItem? item)
    {
        if (item is not null)
            AmountText = (item.Kopeks / 100m).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
    }

    bool CanCreateInvoice() =>
        !IsBusy && !IsConfirming && SelectedMethod is not null
        && ParseAmount() is not null && AmountError is null;

    [RelayCommand(CanExecute = nameof(CanCreateInvoice))]
    private void CreateInvoice()
    {
        var kopeks = ParseAmount()!.Value;
        var label = SelectedMethod!.Name + (SelectedOption is null ? string.Empty : $" ({SelectedOption.Name})");
        ConfirmText = DisplayFormat.Format(Strings.BalanceConfirm, DisplayFormat.Rubles(kopeks), label);
        StatusMessage = null;
        IsConfirming = true;
    }

    bool CanAnswer() => IsConfirming && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private void CancelInvoice() => IsConfirming = false;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private async Task ConfirmInvoiceAsync()
    {
        IsBusy = true;
        ShowCabinetLink = false;
        try
        {
            // The amount is parsed again from the current text; it cannot differ from the
            // confirmed one, since editing the text cancels the confirmation.
            var invoice = await _balance.CreateTopUpAsync(
                SelectedMethod!.Method, SelectedOption?.Option, ParseAmount()!.Value, CancellationToken.None);
            // Cleared only after the request succeeds; if it throws, the catch clears it.
            IsConfirming = false;

            if (invoice.PaymentUrl is null)
            {
                // The cabinet link is offered only when one is configured; otherwise the error
                // status is the only notice.
                ShowCabinetLink = _support.CabinetUri is not null;
                ShowStatus(Strings.BalanceNoCheckout, isError: true);
            }
            else
            {
                await _launcher.OpenAsync(invoice.PaymentUrl);
                ShowStatus(Strings.BalanceInvoiceOpened, isError: false);
                StartPolling();
            }

            // Not tied to a page token, so the lists still reload after the invoice even if a
            // refresh is cancelled.
            await RefreshListsAsync(CancellationToken.None);
        }
        catch (BillingException ex)
        {
            IsConfirming = false;
            // A rejection without detail from the API is reported as a limits violation.
            ShowStatus(ex.Error switch
            {
                BillingError.Busy => Strings.DevicesBuyBusy,
                BillingError.Unknown => Strings.BalanceInvoiceUnknown,
                _ => DisplayFormat.Format(Strings.BalanceInvoiceRejected, ex.Detail ?? Strings.BalanceLimitsViolated),
            }, isError: true);
            // Refreshed after a rejection too, because the server may still have recorded the
            // invoice.
            await RefreshListsAsync(CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PayAsync(PendingPaymentItem? item)
    {
        if (item?.Payment.PaymentUrl is { } url)
        {
            await _launcher.OpenAsync(url);
            StartPolling();
        }
    }

    [RelayCommand]
    private async Task CheckAsync(PendingPaymentItem? item)
    {
        if (item is null) return;
        try
        {
            var payment = await _balance.CheckPaymentAsync(item.Payment, CancellationToken.None);
            ShowStatus(payment?.IsPaid == true
                ? DisplayFormat.Format(Strings.BalancePaid, DisplayFormat.Rubles(payment.AmountKopeks))
                : Strings.BalanceNotPaidYet, isError: false);
            await RefreshListsAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is BedolagaApiException or HttpRequestException)
        {
            ShowStatus(DisplayFormat.Format(Strings.BalanceLoadError, Detail(e)), isError: true);
        }
    }

    [RelayCommand]
    private async Task OpenCabinetAsync()
    {
        if (_support.CabinetUri is { } uri)
            await _launcher.OpenAsync(uri);
    }

    /// <summary>
    /// Polls the pending list while a checkout may be open in a browser, and stops as soon as a
    /// new payment shows up as paid or after a bounded wait.
    /// </summary>
    void StartPolling()
    {
        // Opening another checkout cancels the earlier loop so only one poll runs, and its
        // 10-minute window starts over.
        _poll?.Cancel();
        // The source cancels itself after PollFor, which ends the loop through Task.Delay or the
        // request throwing.
        var poll = _poll = new CancellationTokenSource(PollFor);
        _ = PollAsync(poll.Token);
    }

    async Task PollAsync(CancellationToken cancellationToken)
    {
        // Captured before the first request: an invoice already paid when the checkout opened
        // is not the payment this poll is waiting for.
        var paidBefore = Pending.Where(p => p.Payment.IsPaid).Select(p => p.Payment.Id).ToHashSet();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first because the list was just refreshed; the first request
                // goes out 15 seconds after the checkout opened, so at most about 40 requests fit
                // in the 10-minute window.
                await Task.Delay(PollInterval, cancellationToken);
                var pending = await _balance.GetPendingPaymentsAsync(cancellationToken);
                // Only the first newly paid entry counts, and polling stops after it, so one
                // confirmation ends the wait even if several invoices were open.
                if (pending.FirstOrDefault(p => p.IsPaid && !paidBefore.Contains(p.Id)) is { } paid)
                {
                    // The poll runs after awaits that may resume off the UI thread, so the status
                    // and refresh are posted back through the dispatcher.
                    _dispatcher.Post(() =>
                    {
                        ShowStatus(DisplayFormat.Format(Strings.BalancePaid, DisplayFormat.Rubles(paid.AmountKopeks)), false);
                        _ = RefreshCommand.ExecuteAsync(null);
                    });
                    return;
                }
            }
        }
        catch
        {
            // The manual "Check" button stays available.
        }
    }

    async Task RefreshListsAsync(CancellationToken cancellationToken)
    {
        var pending = await _balance.GetPendingPaymentsAsync(cancellationToken);
        var transactions = await _balance.GetTransactionsAsync(cancellationToken);

        Pending.Clear();
        // Newest invoices first.
        foreach (var payment in pending.OrderByDescending(p => p.CreatedAt))
            Pending.Add(new PendingPaymentItem(payment));

        Transactions.Clear();
        foreach (var transaction in transactions)
            Transactions.Add(new TransactionItem(transaction));

        // A confirmed payment credits the balance; the figure is refreshed from the same
        // endpoint the menu shows.
        var balanceKopeks = await _balance.GetBalanceKopeksAsync(cancellationToken);
        BalanceText = DisplayFormat.Rubles(balanceKopeks);

        // HasPending and HasTransactions are computed, so they are raised after the collections
        // are rebuilt.
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(HasTransactions));
    }

    /// <summary>
    /// Parses the amount the user typed: rubles with an optional kopek part, period or comma as
    /// the decimal separator. An empty or malformed value yields nothing.
    /// </summary>
    long? ParseAmount()
    {
        // Spaces are stripped so group separators pass, and a period becomes the ru-RU decimal
        // comma, so "150.50" and "150,50" both parse as 150.50 rubles.
        var text = AmountText.Replace(" ", string.Empty).Replace('.', ',');
        // Zero, negative values, amounts too large to count in kopeks and amounts with more than
        // two decimal places (such as 10,005) are rejected rather than rounded, so the kopek
        // amount sent is exactly what was typed.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("ru-RU"), out var rubles)
            || rubles <= 0 || rubles > long.MaxValue / 100m || decimal.Round(rubles, 2) != rubles)
            return null;
        // Only called once the text has parsed with at most two decimals, so multiplying by 100 is
        // exact, e.g. "1 234,5" becomes 123450 kopeks.
        return (long)(rubles * 100m);
    }

    /// <summary>
    /// Sets the error for a malformed amount or one outside the selected method's limits; an
    /// empty field shows no error.
    /// </summary>
    void ValidateAmount()
    {
        var kopeks = ParseAmount();
        // With no method selected, a non-empty field is still checked for format but not for
        // limits; an empty field never shows an error.
        AmountError = SelectedMethod is not null && !string.IsNullOrWhiteSpace(AmountText)
            ? kopeks is null
                ? Strings.BalanceAmountInvalid
                : kopeks < SelectedMethod.Method.MinKopeks || kopeks > SelectedMethod.Method.MaxKopeks
                    ? Strings.BalanceLimitsViolated
                    : null
            : string.IsNullOrWhiteSpace(AmountText) || kopeks is not null ? null : Strings.BalanceAmountInvalid;
        // Raised here as well because AmountError changes without a property attribute tied to the
        // command.
        CreateInvoiceCommand.NotifyCanExecuteChanged();
    }

    void SetMessage(string message)
    {
        IsLoaded = false;
        Message = message;
    }

    void ShowStatus(string text, bool isError)
    {
        StatusMessage = text;
        StatusIsError = isError;
    }

    static string Detail(Exception ex) => ex is BedolagaApiException { Detail: { } detail } ? detail : ex.Message;

    partial void OnAmountTextChanged(string value)
    {
        // Editing the amount drops a pending confirmation.
        IsConfirming = false;
        ValidateAmount();
    }
}
