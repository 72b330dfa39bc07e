/*
 * Loads the signed-in user's subscription card and renewal options, then runs renewal in two
 * steps: RenewAsync checks the balance and pauses on a confirmation, and ConfirmRenewalAsync
 * charges through the renewal service and reloads the page. RenewalOptionItem wraps each immutable
 * option with display text formatted once and a selection flag that SelectOption keeps in sync.
 * The flags IsBusy, IsConfirming and IsBlocked are shared by CanRenew and CanAnswer, so each
 * change re-evaluates the commands that read them. An unknown charge outcome sets IsBlocked, and
 * only a successful card load in RefreshAsync clears it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>Выбираемый цикл продления в UI; сам <see cref="RenewalOption"/> неизменяемый.</summary>
public sealed partial class RenewalOptionItem(RenewalOption option) : ObservableObject
{
    public RenewalOption Option { get; } = option;

    /// <summary>
    /// All texts are formatted once at construction from the option's kopek and day values.
    /// </summary>
    public string PeriodText { get; } = DisplayFormat.Days(option.PeriodDays);

    public string PriceText { get; } = DisplayFormat.Rubles(option.PriceKopeks);

    public string? OldPriceText { get; } = DisplayFormat.Rubles(option.OriginalPriceKopeks);

    public string? DiscountText { get; } = DisplayFormat.Discount(option.DiscountPercent);

    public bool IsHighlighted => Option.IsHighlighted;

    /// <summary>
    /// SelectOption sets this flag on at most one item, the one that is reference-equal to the
    /// chosen item.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>Страница «Подписка»: состояние ключа и продление из кабинета.</summary>
public sealed partial class SubscriptionPageViewModel(
    ISubscriptionService subscription,
    IRenewalService renewal,
    IBalanceService balance,
    ISessionService session,
    ISupportService support,
    IExternalLauncher launcher,
    INavigationService navigation,
    TimeProvider time) : PageViewModel(AppPage.Subscription)
{
    private readonly ISubscriptionService _subscription = subscription;
    private readonly IRenewalService _renewal = renewal;
    private readonly IBalanceService _balance = balance;
    private readonly ISessionService _session = session;
    private readonly ISupportService _support = support;
    private readonly IExternalLauncher _launcher = launcher;
    private readonly INavigationService _navigation = navigation;
    private readonly TimeProvider _time = time;

    public string Title => Strings.NavSubscription;

    public SubscriptionCardViewModel Card { get; } = new();

    /// <summary>
    /// Rebuilt on each refresh that gets past the card load; a failed option fetch leaves it empty.
    /// </summary>
    public ObservableCollection<RenewalOptionItem> Options { get; } = [];

    /// <summary>
    /// False whenever SetMessage shows a message in place of the card.
    /// </summary>
    [ObservableProperty]
    private bool _isLoaded;

    [ObservableProperty]
    private string _message = Strings.SubscriptionLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenewCommand))]
    private RenewalOptionItem? _selectedOption;

    [ObservableProperty]
    private string? _renewalUnavailable;

    /// <summary>
    /// Both CanRenew and CanAnswer read this flag, so all three commands are notified.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenewCommand), nameof(ConfirmRenewalCommand), nameof(CancelRenewalCommand))]
    private bool _isConfirming;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenewCommand), nameof(ConfirmRenewalCommand), nameof(CancelRenewalCommand))]
    private bool _isBusy;

    /// <summary>
    /// The unknown-result block of a charge; a successful refresh clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenewCommand))]
    private bool _isBlocked;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private string _confirmText = string.Empty;

    /// <summary>
    /// Set only by ShowInsufficient and cleared at the start of each RenewAsync.
    /// </summary>
    [ObservableProperty]
    private bool _showTopUp;

    public bool HasCabinet => _support.CabinetUri is not null;

    /// <summary>
    /// Each activation reloads the page; the returned task is not awaited.
    /// </summary>
    public override void OnActivated() => RefreshCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Without a configured cabinet the page shows a message and makes no session or card
        // request.
        if (!_renewal.IsAvailable)
        {
            SetMessage(Strings.CabinetNotConfigured);
            return;
        }

        try
        {
            // A failed session lookup is a load error like a failed card fetch.
            var session = await _session.GetSessionAsync(cancellationToken);
            // Any state other than Authenticated is treated as signed out, and the card is not
            // touched.
            if (session.State != SessionState.Authenticated)
            {
                SetMessage(Strings.SubscriptionSignedOut);
                return;
            }

            Card.Apply(await _subscription.GetSubscriptionAsync(cancellationToken), _time.GetUtcNow(), signedIn: true);
            IsLoaded = true;
            // The only place the unknown-charge block is lifted.
            IsBlocked = false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetMessage(DisplayFormat.Format(Strings.SubscriptionLoadError, Detail(ex)));
            return;
        }

        // Options are touched only after the card has loaded, so an option failure still leaves
        // the card visible.
        Options.Clear();
        RenewalUnavailable = null;
        try
        {
            foreach (var option in await _renewal.GetOptionsAsync(cancellationToken))
            {
                Options.Add(new RenewalOptionItem(option));
            }
            // The highlighted option is preferred, otherwise the first one; with no options
            // SelectOption(null) clears the selection and any pending confirmation.
            SelectOption(Options.FirstOrDefault(o => o.IsHighlighted) ?? Options.FirstOrDefault());
            RenewalUnavailable = Options.Count == 0 ? Strings.SubscriptionNoRenewal : null;
        }
        catch (BedolagaApiException ex)
        {
            // Only BedolagaApiException is turned into the unavailable text here; other exceptions
            // from the option fetch leave this method.
            RenewalUnavailable = ex.Detail ?? Strings.SubscriptionNoRenewal;
        }
    }

    [RelayCommand]
    private void SelectOption(RenewalOptionItem? item)
    {
        foreach (var option in Options)
        {
            option.IsSelected = ReferenceEquals(option, item);
        }
        SelectedOption = item;
        // Changing the selection cancels a pending confirmation, so the confirmed price always
        // belongs to the selected option.
        IsConfirming = false;
    }

    private bool CanRenew() => SelectedOption is not null && !IsBusy && !IsConfirming && !IsBlocked;

    /// <summary>
    /// Проверяет баланс: не хватает — предлагается пополнение; хватает —
    /// показывается точная сумма и продление, и ставится на паузу (<see cref="IsConfirming"/>).
    /// Локальная проверка остается советом: достаточный баланс не гарантирует успех со
    /// стороны кабинета.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRenew))]
    private async Task RenewAsync(CancellationToken cancellationToken)
    {
        var option = SelectedOption!.Option; // защищено CanRenew
        // Clears the previous result before a new balance check.
        StatusMessage = null;
        ShowTopUp = false;

        long balanceKopeks;
        try
        {
            balanceKopeks = await _balance.GetBalanceKopeksAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowStatus(DisplayFormat.Format(Strings.SubscriptionLoadError, Detail(ex)), isError: true);
            return;
        }

        // The check is strict: a price of 29900 kopeks against a balance of 20000 offers top-up,
        // while an equal balance goes on to confirmation.
        if (balanceKopeks < option.PriceKopeks)
        {
            ShowInsufficient(option.PriceKopeks, balanceKopeks);
            return;
        }

        ConfirmText = DisplayFormat.Format(
            Strings.SubscriptionRenewConfirm,
            DisplayFormat.Rubles(option.PriceKopeks),
            DisplayFormat.Days(option.PeriodDays),
            DisplayFormat.Rubles(balanceKopeks));
        // RenewCommand becomes disabled and Confirm and Cancel become enabled until one of them or
        // a new selection resets this.
        IsConfirming = true;
    }

    private bool CanAnswer() => IsConfirming && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private void CancelRenewal() => IsConfirming = false;

    /// <summary>Подтверждение: списание на стороне кабинета по выбранной ранее сумме.</summary>
    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private async Task ConfirmRenewalAsync()
    {
        var option = SelectedOption!.Option; // защищено CanAnswer
        // Disables all three renewal commands for the duration of the charge.
        IsBusy = true;
        try
        {
            // The charge gets no cancellation token.
            var result = await _renewal.RenewAsync(option, CancellationToken.None);
            IsConfirming = false;
            // With an unknown outcome the card stays as it was, and IsBlocked keeps RenewCommand
            // disabled until a refresh succeeds.
            if (result.Outcome == PurchaseOutcome.Unknown)
            {
                // Дата окончания и баланс по списанию неизвестны — остаток карточки
                // неверен, пока пользователь сам не обновит экран.
                IsBlocked = true;
                ShowStatus(Strings.SubscriptionRenewUnknown, isError: true);
                return;
            }

            // Lowered before the reload so commands can re-enable while the card refreshes; the
            // finally block sets it again.
            IsBusy = false;
            await RefreshAsync(CancellationToken.None);
            // When the charged amount is unknown, only the new end date is shown.
            ShowStatus(
                result.ChargedKopeks is { } charged
                    ? DisplayFormat.Format(Strings.SubscriptionRenewed, DisplayFormat.Date(result.NewEndDate), DisplayFormat.Rubles(charged))
                    : DisplayFormat.Format(Strings.SubscriptionRenewedReconciled, DisplayFormat.Date(result.NewEndDate)),
                isError: false);
        }
        catch (BillingException ex)
        {
            IsConfirming = false;
            switch (ex.Error)
            {
                case BillingError.InsufficientFunds:
                    // ex.BalanceKopeks is nullable and is passed on to formatting as is.
                    ShowInsufficient(option.PriceKopeks, ex.BalanceKopeks);
                    break;
                case BillingError.PriceChanged:
                    // Сумма в кабинете изменилась: показанная пользователю цена больше
                    // не его выбор, поэтому перезапрашиваем варианты.
                    ShowStatus(Strings.DevicesBuyPriceChanged, isError: true);
                    // The reload also rebuilds Options and reselects the highlighted one, so the
                    // stale price is no longer selected.
                    await RefreshAsync(CancellationToken.None);
                    break;
                case BillingError.Busy:
                    ShowStatus(Strings.DevicesBuyBusy, isError: true);
                    break;
                default:
                    ShowStatus(DisplayFormat.Format(Strings.DevicesBuyRejected, ex.Detail ?? Strings.SubscriptionNoRenewal), isError: true);
                    break;
            }
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException)
        {
            // Network and API failures close the confirmation and show the error detail as status.
            IsConfirming = false;
            ShowStatus(DisplayFormat.Format(Strings.SubscriptionLoadError, Detail(ex)), isError: true);
        }
        finally
        {
            // Runs on every path, including the unknown-outcome return.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenBalance() => _navigation.Navigate(AppPage.Balance);

    [RelayCommand]
    private void OpenDevices() => _navigation.Navigate(AppPage.Devices);

    /// <summary>Кабинет — внешняя ссылка; открывается по действию пользователя.</summary>
    [RelayCommand]
    private async Task OpenCabinetAsync()
    {
        // Does nothing when no cabinet address is configured.
        if (_support.CabinetUri is { } uri)
        {
            await _launcher.OpenAsync(uri);
        }
    }

    private void ShowInsufficient(long required, long? balance)
    {
        // Shows the top-up action together with the required amount and the balance, which may be
        // null.
        ShowTopUp = true;
        ShowStatus(
            DisplayFormat.Format(Strings.DevicesBuyInsufficient, DisplayFormat.Rubles(required), DisplayFormat.Rubles(balance)),
            isError: true);
    }

    private void SetMessage(string message)
    {
        // Hides the card so the message is shown instead.
        IsLoaded = false;
        Message = message;
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusMessage = text;
        StatusIsError = isError;
    }

    /// <summary>
    /// Prefers the API's own detail text and falls back to the exception message.
    /// </summary>
    private static string Detail(Exception ex) =>
        ex is BedolagaApiException api ? (api.Detail ?? ex.Message) : ex.Message;
}
