using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>
/// "Купить тариф": the tariff catalogue from
/// cabinet/subscription/purchase-options (<see cref="IStoreService.GetCatalogAsync"/>).
/// An empty catalogue is the honest state on a tariff-free panel and stays
/// useful — the balance row with its top-up. Renewing a tariff the user
/// holds is done on the Subscription screen, which shows the current one.
/// </summary>
public sealed partial class StoreViewModel : PageViewModel
{
    private readonly IStoreService _store;
    private readonly ISessionService _session;
    private readonly ISupportService _support;
    private readonly IExternalLauncher _launcher;
    private readonly INavigationService _navigation;

    private StoreCatalog? _catalog;

    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private string _message = Strings.StoreLoading;
    [ObservableProperty] private string _balanceText = DisplayFormat.Missing;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActCommand), nameof(ConfirmCommand), nameof(CancelCommand))]
    private bool _isBusy;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActCommand))]
    private bool _isBlocked;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActCommand), nameof(ConfirmCommand), nameof(CancelCommand))]
    private TariffQuote? _pendingQuote;

    // Confirmation and problems are plain text; no message/icon style pair.
    [ObservableProperty] private string _confirmText = string.Empty;
    [ObservableProperty] private string _confirmButtonText = Strings.SubscriptionRenewConfirmYes;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _showTopUp;
    [ObservableProperty] private bool _showCabinet;

    public ObservableCollection<StoreTariffItem> Tariffs { get; } = [];

    public StoreViewModel(
        IStoreService store, ISessionService session, ISupportService support,
        IExternalLauncher launcher, INavigationService navigation)
        : base(AppPage.Store)
    {
        _store = store;
        _session = session;
        _support = support;
        _launcher = launcher;
        _navigation = navigation;
    }

    public string Title => Strings.NavStore;
    public bool IsConfirming => PendingQuote is not null;
    public bool HasCabinet => _support.CabinetUri is not null;

    partial void OnPendingQuoteChanged(TariffQuote? value) => OnPropertyChanged(nameof(IsConfirming));

    /// <summary>
    /// The refresh is started without being awaited; activation does not wait for the catalogue.
    /// </summary>
    public override void OnActivated() => RefreshCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (!_store.IsAvailable)
        {
            SetMessage(Strings.CabinetNotConfigured);
            return;
        }
        StoreCatalog catalog;
        try
        {
            // A failed session lookup is shown as a load error too, not left on the loading text.
            if ((await _session.GetSessionAsync(cancellationToken)).State != SessionState.Authenticated)
            {
                SetMessage(Strings.StoreSignedOut);
                return;
            }

            catalog = await _store.GetCatalogAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetMessage(DisplayFormat.Format(Strings.StoreLoadError, Detail(ex)));
            return;
        }

        _catalog = catalog;
        // Any open confirmation was priced against the previous catalogue and balance, so it is
        // dropped rather than carried over.
        PendingQuote = null;
        // A successful reload is the only place that lifts the block set after an unknown purchase
        // outcome, so spending resumes only once the panel has been read again.
        IsBlocked = false;
        BalanceText = DisplayFormat.Rubles(catalog.BalanceKopeks);

        Tariffs.Clear();
        foreach (var tariff in catalog.Tariffs)
            Tariffs.Add(new StoreTariffItem(tariff, StorePolicy.ActionFor(catalog, tariff)));

        // Classic mode can still list tariffs, but the screen shows the message instead of the
        // list.
        if (!catalog.TariffsMode)
        {
            // Classic pricing: these tariffs are not bought inside the
            // client, and the balance is never pushed there either. Chosen
            // over the manual top-up because that route stops working once
            // the operator turns purchases off — fatal, since payment is
            // mandatory. Renewal stays on the Subscription screen.
            SetMessage(Strings.StoreClassicMode);
            ShowCabinet = HasCabinet;
            return;
        }
        // Reached only in tariff mode. An empty list here means nothing can be bought, and the
        // balance row remains.
        if (Tariffs.Count == 0)
        {
            SetMessage(Strings.StoreEmpty);
            return;
        }

        IsLoaded = true;
    }

    [RelayCommand]
    private void SelectPeriod(StorePeriodItem? period)
    {
        if (period is null || IsBusy) return;
        period.Owner.Select(period);
        // A quote belongs to one period, so changing the period discards it and the user must ask
        // for a new price.
        PendingQuote = null;
    }

    /// <summary>
    /// While blocked, only Buy is disabled; Renew and InCabinet leave the screen and spend nothing
    /// here, so they stay usable.
    /// </summary>
    private bool CanAct(StoreTariffItem? item)
        => item is not null && !IsBusy && !IsConfirming
           && (item.Action != StoreAction.Buy || !IsBlocked)
           && item.Action != StoreAction.Unavailable;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task ActAsync(StoreTariffItem? item, CancellationToken cancellationToken)
    {
        if (item is null) return;
        StatusMessage = null;
        // Hints from the previous action are cleared, so only the hint for this attempt is shown.
        ShowTopUp = false;
        ShowCabinet = false;

        switch (item.Action)
        {
            case StoreAction.Renew:
                _navigation.Navigate(AppPage.Subscription);
                break;
            case StoreAction.InCabinet:
                await OpenCabinetAsync();
                break;
            case StoreAction.Buy:
                var period = item.SelectedPeriod;
                // Nothing happens without a selected period or a loaded catalogue, because the
                // quote needs both.
                if (period is not null && _catalog is StoreCatalog catalog)
                    await QuoteAsync(catalog, item, period, cancellationToken);
                break;
        }
    }

    /// <summary>
    /// Asks the panel what this exact purchase costs and asks one question:
    /// "Купить ТАРИФ за ЦЕНА ₽? Баланс станет БАЛАНС." The balance is the
    /// server's total, read fresh at purchase time.
    /// </summary>
    private async Task QuoteAsync(StoreCatalog catalog, StoreTariffItem item, StorePeriodItem period,
        CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            var quote = await _store.QuoteAsync(catalog, item.Tariff, period.Period, cancellationToken);

            // A shortfall never reaches the confirmation step. The user is sent to top up instead.
            if (quote.MissingKopeks > 0)
            {
                ShowInsufficient(quote.TotalKopeks, quote.BalanceKopeks);
                return;
            }

            // The remaining balance is balance minus total. For example, 50000 kopeks minus 29900
            // leaves 20100, which is shown as 201 ₽.
            ConfirmText = DisplayFormat.Format(Strings.StoreConfirm,
                item.Name, period.PeriodText,
                DisplayFormat.Rubles(quote.TotalKopeks),
                DisplayFormat.Rubles(quote.BalanceKopeks),
                DisplayFormat.Rubles(quote.BalanceKopeks - quote.TotalKopeks));
            if (quote.DiscountKopeks > 0)
                ConfirmText += " " + DisplayFormat.Format(Strings.StoreConfirmDiscount,
                    DisplayFormat.Rubles(quote.DiscountKopeks));
            ConfirmButtonText = DisplayFormat.Format(Strings.StorePay, DisplayFormat.Rubles(quote.TotalKopeks));
            PendingQuote = quote;
        }
        catch (BillingException ex) when (ex.Error == BillingError.QuoteUnavailable)
        {
            // The panel wants the site for this order: no manual option.
            ShowStatus(Strings.StoreQuoteUnavailable, true);
            // The cabinet link appears only when a cabinet address is configured.
            ShowCabinet = HasCabinet;
        }
        catch (BillingException ex)
        {
            ShowStatus(DisplayFormat.Format(Strings.DevicesBuyRejected, ex.Detail ?? ex.Error.ToString()), true);
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException)
        {
            ShowStatus(DisplayFormat.Format(Strings.StoreLoadError, Detail(ex)), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanAnswer() => IsConfirming && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private void Cancel() => PendingQuote = null;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private async Task ConfirmAsync()
    {
        // CanAnswer only allows this while a quote is pending, so the quote is never null here.
        var quote = PendingQuote!;
        IsBusy = true;
        try
        {
            // CancellationToken.None keeps the charge request from being aborted halfway, so its
            // outcome is always read back and never left unknown by the client.
            var result = await _store.PurchaseAsync(quote, CancellationToken.None);
            PendingQuote = null;

            if (result.Outcome == PurchaseOutcome.Unknown)
            {
                // Spending is unsafe now: no retry button, the panel is
                // consulted before any further purchase.
                IsBlocked = true;
                ShowStatus(Strings.StoreBuyUnknown, true);
                return;
            }

            // Refresh first, then confirm on the screen — the remaining
            // balance on the banner is the proof that it went through.
            IsBusy = false;
            await RefreshAsync(CancellationToken.None);
            ShowStatus(result.ChargedKopeks is long charged
                ? DisplayFormat.Format(Strings.StoreBought, quote.Tariff.Name, DisplayFormat.Rubles(charged))
                : DisplayFormat.Format(Strings.StoreBoughtReconciled, quote.Tariff.Name), false);
        }
        catch (BillingException ex)
        {
            // Every failure closes the confirmation, so paying again always takes a fresh quote.
            PendingQuote = null;
            switch (ex.Error)
            {
                case BillingError.InsufficientFunds:
                    ShowInsufficient(quote.TotalKopeks, ex.BalanceKopeks);
                    // The panel's own explanation is added after the local shortfall text.
                    if (ex.Detail is not null) StatusMessage += " " + ex.Detail;
                    break;
                case BillingError.PriceChanged:
                    // The old price is no longer valid, so the catalogue is reloaded before the
                    // user is told why the purchase stopped.
                    IsBusy = false;
                    await RefreshAsync(CancellationToken.None);
                    ShowStatus(Strings.DevicesBuyPriceChanged, true);
                    break;
                case BillingError.Busy:
                    ShowStatus(Strings.DevicesBuyBusy, true);
                    break;
                default:
                    ShowStatus(DisplayFormat.Format(Strings.DevicesBuyRejected, ex.Detail ?? ex.Error.ToString()), true);
                    break;
            }
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException)
        {
            PendingQuote = null;
            ShowStatus(DisplayFormat.Format(Strings.StoreLoadError, Detail(ex)), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Insufficient funds answers "Пополнить баланс" everywhere.</summary>
    [RelayCommand]
    private void OpenBalance() => _navigation.Navigate(AppPage.Balance);

    /// <summary>Opened directly when the operator disabled balance top-up:
    /// the catalogue stays visible, the purchase has to happen in the cabinet.</summary>
    [RelayCommand]
    private async Task OpenCabinetAsync()
    {
        // With no cabinet address configured this does nothing.
        if (_support.CabinetUri is Uri cabinet) await _launcher.OpenAsync(cabinet);
    }

    private void ShowInsufficient(long required, long? balance)
    {
        ShowTopUp = true;
        ShowStatus(DisplayFormat.Format(Strings.DevicesBuyInsufficient,
            DisplayFormat.Rubles(required), DisplayFormat.Rubles(balance)), true);
    }

    private void SetMessage(string message)
    {
        IsLoaded = false;
        Message = message;
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusMessage = text;
        StatusIsError = isError;
    }

    private static string Detail(Exception ex)
        => ex is BedolagaApiException bedolagaException ? bedolagaException.Detail ?? ex.Message : ex.Message;
}
