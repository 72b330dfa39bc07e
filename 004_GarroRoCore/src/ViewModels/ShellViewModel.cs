/*
 * Drives the main window. It picks between sign-in and main modes from the session state, swaps
 * the visible page when navigation reports a change, and mirrors the connection state into the
 * sidebar's protection flags and status text. Page models are created once in the constructor and
 * looked up by page key. Session and connection events are re-posted through the UI dispatcher
 * before they touch bound properties. Dispose detaches the three handlers that the constructor
 * subscribes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>Корневая модель окна GarroRo.</summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly INavigationService _navigation;
    private readonly IConnectionManager _connection;
    private readonly IUiDispatcher _dispatcher;
    private readonly ISessionService _session;

    /// <summary>
    /// OnNavigated indexes this map directly, so navigating to a page key without an entry here
    /// throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<AppPage, PageViewModel> _pages;

    /// <summary>
    /// The three Is...Mode flags are computed from this field, so a mode change also raises their
    /// change notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStarting), nameof(IsSignInMode), nameof(IsMainMode))]
    private ShellMode _mode;

    [ObservableProperty]
    private PageViewModel _currentPage;

    [ObservableProperty]
    private bool _isProtected;

    /// <summary>Идёт подключение, переключение или восстановление.</summary>
    [ObservableProperty]
    private bool _isConnectionInProgress;

    [ObservableProperty]
    private string _connectionStatusText = Strings.StatusNotProtected;

    public ShellViewModel(
        DashboardViewModel dashboard,
        DevicesViewModel devices,
        SettingsViewModel settings,
        BalanceViewModel balance,
        SubscriptionPageViewModel subscription,
        StoreViewModel store,
        INavigationService navigation,
        IConnectionManager connection,
        IUiDispatcher dispatcher,
        AppInfo appInfo,
        ISessionService session,
        UpdatesViewModel? updates = null)
    {
        Updates = updates;
        _session = session;

        _navigation = navigation;
        _connection = connection;
        _dispatcher = dispatcher;

        Dashboard = dashboard;
        AppInfo = appInfo;

        // This order is the sidebar order; SyncActiveItem keeps each item's IsActive in step with
        // the current page.
        NavItems =
        [
            new NavItemViewModel(AppPage.Home, Strings.NavHome, "IconHome"),
            new NavItemViewModel(AppPage.Servers, Strings.NavServers, "IconServers"),
            new NavItemViewModel(AppPage.Subscription, Strings.NavSubscription, "IconCrown"),
            new NavItemViewModel(AppPage.Store, Strings.NavStore, "IconCart"),
            new NavItemViewModel(AppPage.Balance, Strings.NavBalance, "IconWallet"),
            new NavItemViewModel(AppPage.Devices, Strings.NavDevices, "IconDevices"),
            new NavItemViewModel(AppPage.Settings, Strings.NavSettings, "IconSettings"),
        ];

        _pages = new Dictionary<AppPage, PageViewModel>
        {
            [AppPage.Home] = dashboard,
            [AppPage.Servers] = new ServersPageViewModel(dashboard),
            [AppPage.Subscription] = subscription,
            [AppPage.Store] = store,
            [AppPage.Balance] = balance,
            [AppPage.Devices] = devices,
            [AppPage.Settings] = settings,
        };

        // Writing the backing field instead of CurrentPage raises no change notification during
        // construction, and OnActivated is not called for the starting page.
        _currentPage = _pages[navigation.Current];
        SyncActiveItem(navigation.Current);

        _navigation.Navigated += OnNavigated;
        _connection.StateChanged += OnConnectionChanged;
        _session.StateChanged += OnSessionChanged;

        // Seeds the flags from the current snapshot, so the sidebar is correct before the first
        // StateChanged event arrives.
        ApplyConnection(_connection.Current);
    }

    public bool IsStarting => Mode == ShellMode.Starting;
    public bool IsSignInMode => Mode == ShellMode.SignIn;
    public bool IsMainMode => Mode == ShellMode.Main;

    /// <summary>Выбирает режим окна по сохранённой сессии.</summary>
    public async Task StartAsync()
    {
        SessionSnapshot snapshot;
        try
        {
            snapshot = await _session.GetSessionAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a Failed snapshot, which ApplySession
            // turns into sign-in mode; a cancellation still reaches the caller.
            snapshot = new SessionSnapshot(SessionState.Failed, null, exception.Message);
        }

        ApplySession(snapshot);
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the snapshot is applied later through the
    /// dispatcher.
    /// </summary>
    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
        => _dispatcher.Post(() => ApplySession(snapshot));

    private void ApplySession(SessionSnapshot snapshot)
    {
        // Only Authenticated opens the main window; every other state, including Failed, shows
        // sign-in.
        var mode = snapshot.State == SessionState.Authenticated ? ShellMode.Main : ShellMode.SignIn;
        // A repeated snapshot with the same outcome is ignored, so a session refresh does not send
        // a signed-in user back to Home.
        if (mode == Mode)
        {
            return;
        }

        // Вход открывает главную страницу.
        if (mode == ShellMode.Main)
        {
            // Navigating before Mode changes means the main view appears with Home already
            // current.
            _navigation.Navigate(AppPage.Home);
        }

        Mode = mode;
    }

    /// <summary>Модель главной страницы.</summary>
    public DashboardViewModel Dashboard { get; }

    public UpdatesViewModel? Updates { get; }

    public AppInfo AppInfo { get; }

    public IReadOnlyList<NavItemViewModel> NavItems { get; }

    public string VersionText => DisplayFormat.Format(Strings.AppVersionFormat, AppInfo.Version);

    public bool IsDemo => AppInfo.IsDemo;
    public string DemoBadgeText => Strings.DemoBadge;

    public string ConnectionCaption => Strings.SidebarConnection;

    [RelayCommand]
    private void Navigate(NavItemViewModel? item)
    {
        if (item is not null)
        {
            _navigation.Navigate(item.Page);
        }
    }

    /// <summary>
    /// The services hold these handlers as delegates bound to this instance, so once they are
    /// removed no later state change reaches this model.
    /// </summary>
    public void Dispose()
    {
        _navigation.Navigated -= OnNavigated;
        _connection.StateChanged -= OnConnectionChanged;
        _session.StateChanged -= OnSessionChanged;
    }

    /// <summary>
    /// The page is swapped and the highlight updated before OnActivated runs, so activation happens
    /// while CurrentPage already points at that page.
    /// </summary>
    private void OnNavigated(object? sender, AppPage page)
    {
        CurrentPage = _pages[page];
        SyncActiveItem(page);
        CurrentPage.OnActivated();
    }

    private void SyncActiveItem(AppPage page)
    {
        foreach (var item in NavItems)
        {
            item.IsActive = item.Page == page;
        }
    }

    private void OnConnectionChanged(object? sender, ConnectionSnapshot snapshot)
        => _dispatcher.Post(() => ApplyConnection(snapshot));

    private void ApplyConnection(ConnectionSnapshot snapshot)
    {
        // Example: Reconnecting gives IsProtected false, IsConnectionInProgress true and the
        // in-progress text, while Failed makes both flags false and shows the not-protected text.
        IsProtected = snapshot.State == ConnectionState.Connected;
        IsConnectionInProgress = ConnectionText.IsTransition(snapshot.State);
        ConnectionStatusText = IsProtected
            ? Strings.StatusProtected
            : IsConnectionInProgress
                ? Strings.StatusInProgress
                : Strings.StatusNotProtected;
    }
}

/// <summary>
/// Sorts connection states into shell-level categories and per-state captions.
/// </summary>
internal static class ConnectionText
{
    public static bool IsTransition(ConnectionState state)
        => state is ConnectionState.Connecting
            or ConnectionState.Switching
            or ConnectionState.Reconnecting
            or ConnectionState.RestoringPrevious;

    /// <summary>
    /// Any state without its own arm, Disconnected among them, falls to the disconnected caption.
    /// </summary>
    public static string Status(ConnectionState state) => state switch
    {
        ConnectionState.Connecting => Strings.ConnConnecting,
        ConnectionState.Connected => Strings.ConnConnected,
        ConnectionState.Switching => Strings.ConnSwitching,
        ConnectionState.Reconnecting => Strings.ConnReconnecting,
        ConnectionState.RestoringPrevious => Strings.ConnRestoring,
        ConnectionState.Failed => Strings.ConnFailed,
        _ => Strings.ConnDisconnected,
    };
}
