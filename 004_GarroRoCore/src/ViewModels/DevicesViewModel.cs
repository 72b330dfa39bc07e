/*
 * Drives the device page: it loads the account's devices through the device service and sorts them
 * into a bindable collection. It deletes single devices after an inline confirmation and sells
 * extra slots. Loading runs on activation and on session changes, ends with a fresh price quote,
 * and falls back to an empty state when the service, session or subscription is missing. Buying
 * takes two steps: Buy checks the balance and shows a confirmation, then Confirm purchases against
 * the quote held at that moment. A purchase whose outcome is unknown blocks further buying until a
 * successful reload.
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

/// <summary>
/// The device page: the account's device slots, and buying more of them.
/// Deleting a device still works when slot purchases are unavailable.
/// </summary>
public sealed partial class DevicesViewModel : PageViewModel, IDisposable
{
    // Bedolaga's fallback cap when the quote's can_add is unavailable.
    private const int FallbackMaxSlots = 10;

    private readonly IDeviceService _devices;
    private readonly ISessionService _session;
    private readonly INavigationService _navigation;
    private readonly IUiDispatcher _dispatcher;

    // Cancels a superseded quote when the slot count changes.
    private CancellationTokenSource? _quoteCts;
    /// <summary>
    /// Stays false until the page is first activated, so session events before then trigger no
    /// load.
    /// </summary>
    private bool _activated;

    public DevicesViewModel(
        IDeviceService devices,
        ISessionService session,
        INavigationService navigation,
        IUiDispatcher dispatcher)
        : base(AppPage.Devices)
    {
        _devices = devices;
        _session = session;
        _navigation = navigation;
        _dispatcher = dispatcher;

        // Unsubscribed in Dispose; without that call the session service keeps this view model
        // alive.
        _session.StateChanged += OnSessionChanged;
    }

    public ObservableCollection<DeviceItemViewModel> Devices { get; } = [];

    public string Title => Strings.DevicesTitle;

    [ObservableProperty]
    public partial bool IsLoaded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMessageVisible), nameof(IsError))]
    public partial ListState State { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; } = Strings.DevicesLoading;

    [ObservableProperty]
    public partial string UsageText { get; set; } = DisplayFormat.Missing;

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    [ObservableProperty]
    public partial bool StatusIsError { get; set; }

    public bool IsMessageVisible => State != ListState.Ready;

    public bool IsError => State == ListState.Error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DecreaseCommand), nameof(IncreaseCommand))]
    public partial int SlotCount { get; set; } = 1;

    public string SlotCountText => SlotCount.ToString();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyCommand))]
    public partial DeviceSlotQuote? Quote { get; set; }

    [ObservableProperty]
    public partial string QuoteText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? DiscountText { get; set; }

    [ObservableProperty]
    public partial bool IsBuyAvailable { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyCommand), nameof(ConfirmPurchaseCommand), nameof(CancelPurchaseCommand))]
    public partial bool IsConfirmingPurchase { get; set; }

    [ObservableProperty]
    public partial string BuyText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PurchaseConfirmText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyCommand), nameof(ConfirmPurchaseCommand), nameof(CancelPurchaseCommand), nameof(RefreshCommand))]
    public partial bool IsPurchasing { get; set; }

    /// <summary>
    /// Set when a purchase's outcome could not be confirmed. Buying stays
    /// blocked until the device list is next loaded successfully.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BuyCommand))]
    public partial bool IsPurchaseBlocked { get; set; }

    [ObservableProperty]
    public partial bool ShowTopUp { get; set; }

    public override void OnActivated()
    {
        _activated = true;
        // Marks the page active first, so later session changes also reload it.
        RefreshCommand.Execute(null);
    }

    public void Dispose()
    {
        _session.StateChanged -= OnSessionChanged;
        // Stops any quote request still running, so it cannot write to the page after disposal.
        _quoteCts?.Cancel();
    }

    partial void OnSlotCountChanged(int value)
    {
        OnPropertyChanged(nameof(SlotCountText));
        // A confirmation on screen described the old count, so any change of count dismisses it.
        IsConfirmingPurchase = false;
        // Quotes are fetched only after a successful device load; SetEmpty clears IsLoaded so an
        // empty page never requests prices.
        if (IsLoaded)
        {
            _ = RefreshQuoteAsync();
        }
    }

    private bool CanRefresh()
        => !IsPurchasing;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Resets transient status and the purchase prompt on every reload, so callers that want a
        // message must show it after awaiting this method.
        StatusMessage = null;
        ShowTopUp = false;
        IsConfirmingPurchase = false;

        // An unconfigured service leaves the page empty without making any request.
        if (!_devices.IsAvailable)
        {
            SetEmpty(Strings.DevicesNotConfigured);
            return;
        }

        // Never blank a usable list; refresh it in place while the request runs.
        if (Devices.Count == 0)
        {
            State = ListState.Loading;
            Message = Strings.DevicesLoading;
        }

        DeviceList list;
        try
        {
            // With no authenticated session there is no device list to show; a failed lookup is
            // a load error like any other.
            var session = await _session.GetSessionAsync(cancellationToken);
            if (session.State != SessionState.Authenticated)
            {
                SetEmpty(Strings.DevicesSignedOut);
                return;
            }

            list = await _devices.GetDevicesAsync(cancellationToken);
        }
        catch (BedolagaApiException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // No subscription is an ordinary account state, not an error.
            SetEmpty(Strings.DevicesNoSubscription);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed load drops even a list that was shown before, so stale devices are not left
            // beside an error.
            Devices.Clear();
            State = ListState.Error;
            Message = DisplayFormat.Format(Strings.DevicesLoadError, ex.Message);
            return;
        }

        // Set before the quote request at the end, so slot count changes from here on trigger new
        // quotes.
        IsLoaded = true;
        // The list is back in sync; whatever state was unknown has been resolved.
        IsPurchaseBlocked = false;
        Devices.Clear();
        // Descending on the boolean puts the current computer first (true sorts above false), then
        // the rest by name in the current culture.
        foreach (var device in list.Devices
            .OrderByDescending(static d => d.IsThisComputer)
            .ThenBy(static d => d.Name, StringComparer.CurrentCulture))
        {
            Devices.Add(new DeviceItemViewModel(device));
        }

        // For example, Total 3 and Limit 5 give the usage text with 3 and 5; a Limit of 0 or less
        // shows only the total as unlimited.
        UsageText = list.Limit > 0
            ? DisplayFormat.Format(Strings.DevicesUsage, list.Total, list.Limit)
            : DisplayFormat.Format(Strings.DevicesUsageUnlimited, list.Total);
        State = Devices.Count > 0 ? ListState.Ready : ListState.Empty;
        Message = Devices.Count > 0 ? string.Empty : Strings.DevicesEmpty;

        // Each successful load ends with a new quote for the current slot count.
        await RefreshQuoteAsync();
    }

    [RelayCommand]
    private void RequestDelete(DeviceItemViewModel? item)
    {
        // Only one confirmation is ever open.
        foreach (var device in Devices)
        {
            // Opens the prompt only on the chosen item and closes all others; a null item closes
            // every prompt.
            device.IsConfirmingDelete = ReferenceEquals(device, item);
        }
    }

    [RelayCommand]
    private void CancelDelete(DeviceItemViewModel? item)
    {
        if (item is not null) item.IsConfirmingDelete = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync(DeviceItemViewModel? item, CancellationToken cancellationToken)
    {
        // Guards against a second delete of the same device while the first is running.
        if (item is null || item.IsDeleting) return;
        item.IsDeleting = true;
        try
        {
            await _devices.DeleteAsync(item.Device.Hwid, cancellationToken);
            // The reload runs before the status is shown, because RefreshAsync clears
            // StatusMessage at its start.
            await RefreshAsync(cancellationToken);
            ShowStatus(Strings.DeviceDeleted, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowStatus(DisplayFormat.Format(Strings.DeviceDeleteFailed, Detail(ex)), true);
        }
        finally
        {
            item.IsDeleting = false;
            item.IsConfirmingDelete = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDecrease))]
    private void Decrease() => SlotCount--;

    private bool CanDecrease() => SlotCount > 1;

    [RelayCommand(CanExecute = nameof(CanIncrease))]
    private void Increase() => SlotCount++;

    /// <summary>
    /// The cap comes from the quote's CanAdd when a quote exists, otherwise 10; for example, with
    /// CanAdd 3 and SlotCount 3 Increase is disabled.
    /// </summary>
    private bool CanIncrease() => SlotCount < (Quote?.CanAdd ?? FallbackMaxSlots);

    /// <summary>
    /// Buy needs a loaded quote, no purchase in progress, no unresolved earlier purchase and no
    /// confirmation already open.
    /// </summary>
    private bool CanBuy()
        => Quote is not null && !IsPurchasing && !IsPurchaseBlocked && !IsConfirmingPurchase;

    [RelayCommand(CanExecute = nameof(CanBuy))]
    private async Task BuyAsync(CancellationToken cancellationToken)
    {
        // Captured before the await so the later comparison can tell whether the quote was
        // replaced during the balance check.
        var quote = Quote;
        StatusMessage = null;
        ShowTopUp = false;

        // Look at the balance first so an underfunded account is explained now
        // rather than after a failed purchase; the purchase still re-checks
        // price and balance itself.
        long balance;
        try
        {
            balance = await _devices.GetBalanceKopeksAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowStatus(DisplayFormat.Format(Strings.DevicesQuoteError, Detail(ex)), true);
            return;
        }

        // A slot count changed during the check replaced the quote; Buy is pressed again for the
        // new one, so the confirmation always describes the purchase that Confirm makes.
        if (!Equals(quote, Quote)) return;

        // For example, a total price of 15000 kopeks against a balance of 12000 stops here with
        // the top-up hint instead of opening the confirmation.
        if (balance < quote.TotalPriceKopeks)
        {
            ShowInsufficient(quote.TotalPriceKopeks, balance);
            return;
        }

        // The new limit is the current limit plus the slots bought, for example 5 + 2 shows 7.
        PurchaseConfirmText = DisplayFormat.Format(
            Strings.DevicesBuyConfirm,
            DisplayFormat.Rubles(quote.TotalPriceKopeks),
            DisplayFormat.Devices(quote.Count),
            quote.CurrentLimit + quote.Count,
            DisplayFormat.Rubles(balance));
        IsConfirmingPurchase = true;
    }

    private bool CanAnswerPurchase() => IsConfirmingPurchase && !IsPurchasing;

    [RelayCommand(CanExecute = nameof(CanAnswerPurchase))]
    private void CancelPurchase() => IsConfirmingPurchase = false;

    [RelayCommand(CanExecute = nameof(CanAnswerPurchase))]
    private async Task ConfirmPurchaseAsync()
    {
        var quote = Quote;

        IsPurchasing = true;
        StatusMessage = Strings.DevicesBuyProcessing;
        StatusIsError = false;

        try
        {
            // The request runs without a cancellation token, so neither leaving the page nor
            // cancelling the command can abandon a charge midway.
            var result = await _devices.PurchaseAsync(quote, CancellationToken.None);

            IsConfirmingPurchase = false;
            if (result.Outcome == PurchaseOutcome.Unknown)
            {
                // With the outcome unknown, buying stays blocked and the list is not reloaded; the
                // next successful load clears the block.
                IsPurchaseBlocked = true;
                ShowStatus(Strings.DevicesBuyUnknown, true);
                return;
            }

            // Cleared before the reload so the page's buttons reflect that the purchase is over;
            // the finally block clears it again on every other path.
            IsPurchasing = false;
            await RefreshAsync(CancellationToken.None);
            // A reported charge shows the amount; without one, only the new limit is shown.
            ShowStatus(result.ChargedKopeks is { } charged
                ? DisplayFormat.Format(Strings.DevicesBought, result.NewLimit, DisplayFormat.Rubles(charged))
                : DisplayFormat.Format(Strings.DevicesBoughtReconciled, result.NewLimit), false);
        }
        catch (DevicePurchaseException ex)
        {
            IsConfirmingPurchase = false;
            switch (ex.Error)
            {
                case DevicePurchaseError.InsufficientFunds:
                    // The balance reported with the error may be null, which ShowInsufficient
                    // passes on for formatting.
                    ShowInsufficient(quote.TotalPriceKopeks, ex.BalanceKopeks);
                    break;
                case DevicePurchaseError.PriceChanged:
                    // The server's new quote replaces the old one, so the next Buy shows and pays
                    // the updated price; a null quote disables Buy.
                    ApplyQuote(ex.NewQuote);
                    ShowStatus(Strings.DevicesBuyPriceChanged, true);
                    break;
                case DevicePurchaseError.Busy:
                    ShowStatus(Strings.DevicesBuyBusy, true);
                    break;
                default:
                    ShowStatus(DisplayFormat.Format(Strings.DevicesBuyRejected, ex.Detail ?? Strings.DevicesBuyUnavailable), true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any other failure leaves it unknown whether money was taken, so it is handled like
            // an Unknown outcome and blocks buying.
            IsConfirmingPurchase = false;
            IsPurchaseBlocked = true;
            ShowStatus(Strings.DevicesBuyUnknown + " " + ex.Message, true);
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    [RelayCommand]
    private void OpenBalance() => _navigation.Navigate(AppPage.Balance);

    private async Task RefreshQuoteAsync()
    {
        _quoteCts?.Cancel();
        // The new source is kept in a local as well, so the checks below look at this request's
        // own source even after a newer call replaces the field.
        var cts = _quoteCts = new CancellationTokenSource();
        var count = SlotCount;

        // Clearing Quote disables Buy until the new price arrives; IsBuyAvailable stays true so
        // the loading text is shown in the buy area.
        Quote = null;
        IsBuyAvailable = true;
        QuoteText = Strings.DevicesQuoteLoading;
        DiscountText = null;

        try
        {
            var offer = await _devices.QuoteAsync(count, cts.Token);
            // A slot count change during the request cancels this source, and the stale result is
            // dropped.
            if (cts.IsCancellationRequested) return;

            if (offer.Quote is null)
            {
                // The service can decline to offer slots, in which case its reason is shown, or a
                // generic text if it gives none.
                IsBuyAvailable = false;
                QuoteText = offer.UnavailableReason ?? Strings.DevicesBuyUnavailable;
                return;
            }

            ApplyQuote(offer.Quote);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            IsBuyAvailable = false;
            QuoteText = DisplayFormat.Format(Strings.DevicesQuoteError, Detail(ex));
        }
    }

    private void ApplyQuote(DeviceSlotQuote? quote)
    {
        Quote = quote;
        if (quote is null) return;
        QuoteText = DisplayFormat.Format(Strings.DevicesQuote,
            DisplayFormat.Devices(quote.Count),
            DisplayFormat.Rubles(quote.TotalPriceKopeks));
        // A null or zero discount shows no discount line.
        DiscountText = quote.DiscountPercent is > 0
            ? DisplayFormat.Format(Strings.DevicesQuoteDiscount, quote.DiscountPercent)
            : null;
        BuyText = DisplayFormat.Format(Strings.DevicesBuy, DisplayFormat.Rubles(quote.TotalPriceKopeks));
        // CanIncrease reads Quote.CanAdd, so the Increase button must be re-evaluated for the new
        // cap.
        IncreaseCommand.NotifyCanExecuteChanged();
    }

    private void ShowInsufficient(long required, long? balance)
    {
        // Shows the top-up link, bound to OpenBalance, alongside the error.
        ShowTopUp = true;
        ShowStatus(DisplayFormat.Format(
            Strings.DevicesBuyInsufficient,
            DisplayFormat.Rubles(required),
            DisplayFormat.Rubles(balance)), true);
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusMessage = text;
        StatusIsError = isError;
    }

    private void SetEmpty(string message)
    {
        Devices.Clear();
        // A quote still in flight must not set Quote again on the emptied page.
        _quoteCts?.Cancel();
        Quote = null;
        UsageText = DisplayFormat.Missing;
        State = ListState.Empty;
        Message = message;
        // Stops slot count changes from starting quotes until the next successful load.
        IsLoaded = false;
    }

    /// <summary>
    /// Prefers the API's own detail text and falls back to the exception message.
    /// </summary>
    private static string Detail(Exception ex)
        => ex is BedolagaApiException api ? api.Detail ?? ex.Message : ex.Message;

    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
    {
        // The refresh is posted to the UI dispatcher because it changes bound collections and
        // properties.
        _dispatcher.Post(() =>
        {
            // A pending authorization is a state in between, so only settled session states
            // reload, and only once the page has been activated.
            if (_activated && snapshot.State != SessionState.AuthorizationPending)
            {
                RefreshCommand.Execute(null);
            }
        });
    }
}
