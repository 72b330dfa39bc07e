/*
 * Backs the home page. It reads the session, then the subscription, then the server list, and it
 * mirrors the connection engine's state into bindable properties. Handlers for connection,
 * session, device and latency events post their work through the UI dispatcher rather than
 * changing state on the thread that raised the event. LoadAsync performs every full reload.
 * RefreshLive runs on a tick and also after each connection change, and it decides when a full
 * reload or a lighter subscription sync is due. Connects go through RunConnectAsync, which owns
 * _connectCts, and in Auto mode through ConnectAutoAsync. Latency is measured in cycles, and each
 * new cycle cancels the one before it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.Subscriptions;

namespace GarroRo.Core.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// Full-reload period checked by RefreshLive. It is counted from the moment the last load
    /// started, not from when it finished.
    /// </summary>
    public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Period of the subscription-only sync between full reloads. It is counted from
    /// _lastAccountSync, or from the load start when no sync has happened yet.
    /// </summary>
    public static readonly TimeSpan AccountSyncInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Upper bound on servers tried per automatic connect. A preferred server inserted at the front
    /// counts as one of them.
    /// </summary>
    private const int AutoAttempts = 3;

    private readonly ISessionService _sessionService;
    private readonly IExternalLauncher _launcher;
    private readonly ISubscriptionService _subscription;
    private readonly IServerCatalog _catalog;
    private readonly ILatencyProbe _latency;
    private readonly IConnectionManager _connection;
    private readonly IDeviceService _devices;
    private readonly ISupportService _support;
    private readonly IServerSelectionService _selection;
    private readonly INavigationService _navigation;
    private readonly IClipboardService _clipboard;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _time;

    /// <summary>
    /// The unfiltered list. VisibleServers holds the same item objects, so IsSelected and LatencyMs
    /// set here show in both.
    /// </summary>
    private readonly List<ServerItemViewModel> _allServers = new();
    /// <summary>
    /// Set only when the account is signed in but has no access. ApplyFilter prefers this text over
    /// the generic empty-list message.
    /// </summary>
    private string? _serversEmptyReason;

    /// <summary>
    /// The token of the current latency cycle. MeasureAsync compares against it to tell whether its
    /// own cycle is still the latest.
    /// </summary>
    private CancellationTokenSource? _latencyCts;
    /// <summary>
    /// Counts started cycles, so CheckLatency can tell whether Invalidate started one.
    /// </summary>
    private int _measurementsStarted;
    /// <summary>
    /// Stays null until the first load, and RefreshLive does nothing while it is null.
    /// </summary>
    private DateTimeOffset? _lastLoadStarted;

    private SessionSnapshot _session = SessionSnapshot.Unauthorized;

    /// <summary>
    /// Non-null while RunConnectAsync has an attempt in flight. Many guards read it as "a connect
    /// is under way", and Disconnect, sign-out and newer connects cancel it.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// The last snapshot applied. Its server takes precedence over the selection when the location
    /// is shown.
    /// </summary>
    private ConnectionSnapshot _connectionSnapshot = ConnectionSnapshot.Disconnected;
    /// <summary>
    /// Set when the user taps a server. In Auto mode this makes their pick the first one tried. It
    /// is cleared when Auto is turned on and after an automatic switch.
    /// </summary>
    private bool _pickedByHand;

    /// <summary>
    /// Set once and never reset here, so the second subscription read happens at most once per
    /// instance.
    /// </summary>
    private bool _devicesRecounted;
    private DateTimeOffset? _lastAccountSync;
    /// <summary>
    /// Baseline for ChangesServerAccess. It is replaced only by a non-error snapshot and is cleared
    /// whenever the session is not authenticated.
    /// </summary>
    private SubscriptionSnapshot? _lastSubscription;

    [ObservableProperty]
    private string _greetingTitle = Strings.GreetingAnonymous;

    [ObservableProperty]
    private string _greetingSubtitle = Strings.SubtitleSignIn;

    [ObservableProperty]
    private ConnectionState _connectionState;

    [ObservableProperty]
    private string _statusText = Strings.ConnDisconnected;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isInTransition;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private string? _connectionError;

    [ObservableProperty]
    private bool _hasLocation;

    [ObservableProperty]
    private string _locationCountryCode = string.Empty;

    [ObservableProperty]
    private string _locationCountry = string.Empty;

    [ObservableProperty]
    private string _locationCity = Strings.NoLocation;

    [ObservableProperty]
    private bool _hasLocationCity;

    [ObservableProperty]
    private bool _showLocationCity = true;

    [ObservableProperty]
    private string _elapsedText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _downloadText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _uploadText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _latencyText = DisplayFormat.Missing;

    [ObservableProperty]
    private string _connectButtonText = Strings.Connect;

    [ObservableProperty]
    private string _connectHint = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ServerItemViewModel? _selectedServer;

    /// <summary>
    /// IsServersMessageVisible depends on VisibleServers.Count, not on this field, so ApplyFilter
    /// and the error path also raise it explicitly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServersMessageVisible))]
    private ListState _serversState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServersMessageVisible))]
    private string _serversMessage = Strings.ServersLoading;

    /// <summary>
    /// The toggle command's CanExecute reads this flag, so a change must re-query it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _isAutoEnabled;

    /// <summary>
    /// While a cycle runs, CheckLatency is disabled. Only the latest cycle clears this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckLatencyCommand))]
    private bool _isMeasuringLatency;

    [ObservableProperty]
    private string _syncText = string.Empty;

    [ObservableProperty]
    private bool _isSyncFailed;

    public DashboardViewModel(
        ISessionService session,
        IExternalLauncher launcher,
        ISubscriptionService subscription,
        IServerCatalog catalog,
        ILatencyProbe latency,
        IConnectionManager connection,
        IDeviceService devices,
        IServerSelectionService selection,
        INavigationService navigation,
        IClipboardService clipboard,
        IUiDispatcher dispatcher,
        TimeProvider time,
        ISupportService? support = null)
        : base(AppPage.Home)
    {
        _sessionService = session;
        _launcher = launcher;
        _subscription = subscription;
        _catalog = catalog;
        _latency = latency;
        _connection = connection;
        _devices = devices;
        // Support is optional; when none is passed, a NoSupportService instance is used, and
        // CanOpenSupport decides from its CabinetUri.
        _support = support ?? new NoSupportService();
        _selection = selection;
        _navigation = navigation;
        _clipboard = clipboard;
        _dispatcher = dispatcher;
        _time = time;

        // These four subscriptions are the ones Dispose removes.
        _connection.StateChanged += OnConnectionChanged;
        _latency.Invalidated += OnLatencyInvalidated;
        _sessionService.StateChanged += OnSessionChanged;
        _devices.Changed += OnDevicesChanged;

        // Seeds the cards from the unauthorized snapshot and the connection properties from the
        // engine's current state. An engine that is already connected is therefore shown before
        // any load.
        Profile.Apply(_session, _sessionService.IsAvailable);
        ApplyConnection(_connection.Current);
    }

    public ProfileCardViewModel Profile { get; } = new();

    public SubscriptionCardViewModel Subscription { get; } = new();

    public ObservableCollection<ServerItemViewModel> VisibleServers { get; } = new();

    /// <summary>
    /// Not raised automatically when the collection changes, hence the explicit OnPropertyChanged
    /// calls after each rebuild.
    /// </summary>
    public bool IsServersMessageVisible => VisibleServers.Count == 0;

    public bool IsAutoAvailable => _selection.IsAutoAvailable;

    public string? AutoHint => IsAutoAvailable ? null : Strings.EngineUnavailable;

    public string? SupportHint => CanOpenSupport() ? null : Strings.SupportNotConfigured;

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Stamped before any await, so the 30-minute interval counts from the start of the load.
        _lastLoadStarted = _time.GetUtcNow();
        ServersState = ListState.Loading;
        ServersMessage = Strings.ServersLoading;

        try
        {
            // A failed read becomes a Failed snapshot carrying the message. Cancellation still
            // propagates.
            _session = await _sessionService.GetSessionAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session = new SessionSnapshot(SessionState.Failed, null, ex.Message);
        }

        // Captured so the finally block can see whether the session moved on while the account
        // data loaded.
        var loadedFor = _session.State;
        var signedIn = loadedFor == SessionState.Authenticated;
        ApplySessionToCards();

        try
        {
            await LoadAccountDataAsync(signedIn, cancellationToken);
        }
        finally
        {
            // The session changed while we were loading — load again for the new state.
            if (_session.State != loadedFor && _session.State != SessionState.AuthorizationPending)
            {
                // ApplySession skips its own reload while this command is running, so a change
                // that arrives mid-load is picked up only here. AuthorizationPending is left out
                // so that a sign-in that is only under way does not trigger one.
                LoadCommand.ExecuteAsync(null);
            }
        }
    }

    private async Task LoadAccountDataAsync(bool signedIn, CancellationToken cancellationToken)
    {
        // Two requests to the same account, one after the other: the server list depends on
        // the subscription.

        SubscriptionSnapshot subscription;
        try
        {
            // A signed-out page gets Unknown without making a request.
            subscription = signedIn
                ? await _subscription.GetSubscriptionAsync(cancellationToken)
                : SubscriptionSnapshot.Unknown;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception is already a sentence meant for the user.
            subscription = new SubscriptionSnapshot(SubscriptionStatus.Error, null, ex.Message);
        }

        Subscription.Apply(subscription, _time.GetUtcNow(), signedIn);
        // A full load restarts the two-minute count for the subscription-only sync.
        _lastAccountSync = _time.GetUtcNow();
        // For an Error snapshot, MarkSynced only raises the failure flag and keeps the previous
        // baseline.
        if (signedIn) MarkSynced(subscription);

        // Error and Unknown are not in this set, so a subscription that could not be read still
        // lets the catalog be tried.
        var noAccess = subscription.Status is SubscriptionStatus.Absent
            or SubscriptionStatus.Expired or SubscriptionStatus.Suspended;

        // Cleared in every other case, so an old no-access reason cannot outlive the state that
        // produced it.
        _serversEmptyReason = signedIn && noAccess ? Strings.ServersNoSubscription : null;

        IReadOnlyList<VpnServer> servers;
        try
        {
            // Without access, or when signed out, the list stays empty without a request, and
            // ApplyFilter turns that into the Empty state.
            servers = signedIn && !noAccess
                ? await _catalog.GetServersAsync(cancellationToken)
                : Array.Empty<VpnServer>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure both lists are emptied and the method returns early. Selection, the Auto
            // refresh and latency measurement are skipped, and OnSearchTextChanged leaves this
            // message in place.
            _allServers.Clear();
            VisibleServers.Clear();
            ServersState = ListState.Error;
            ServersMessage = ex is ServerCatalogException scx ? CatalogErrorText(scx) : Strings.ServersError;
            OnPropertyChanged(nameof(IsServersMessageVisible));
            return;
        }

        // The first device count may have been read before the devices that came with the
        // server list were registered — read the subscription once more and take that.
        if (signedIn && servers.Count > 0 && !_devicesRecounted)
        {
            // Set before the request, so a failed re-read also uses up the single chance.
            _devicesRecounted = true;
            try
            {
                var settled = await _subscription.GetSubscriptionAsync(cancellationToken);
                Subscription.Apply(settled, _time.GetUtcNow(), signedIn);
                // This also updates the baseline, so the first SyncAccount compares against the
                // settled count.
                MarkSynced(settled);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keep the first count.
            }
        }

        _allServers.Clear();
        // Each load creates new item objects, so latency values and IsSelected from the previous
        // list do not carry over.
        _allServers.AddRange(servers.Select(s => new ServerItemViewModel(s)));

        var active = _connectionSnapshot.Server;
        // Matches the engine's active server by Id. With no active server, or no match, the
        // previous SelectedServer object is kept as it is.
        SelectedServer = _allServers.FirstOrDefault(s => s.Server.Id == active?.Id) ?? SelectedServer;

        ApplyFilter();
        IsAutoEnabled = _selection.IsAutoEnabled;
        // CanToggleConnection depends on _allServers.Count, which nothing else re-queries.
        // IsAutoEnabled notifies only when its value actually changes.
        ToggleConnectionCommand.NotifyCanExecuteChanged();
        UpdateLocation();

        // First measurement must not wait for the tick.
        StartLatencyMeasurement();
        // CanCheckLatency also reads _allServers.Count.
        CheckLatencyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Drives the timer, the network counters and the periodic account refresh.</summary>
    public void RefreshLive()
    {
        var since = _connectionSnapshot.ConnectedSince;
        // Elapsed time is derived from the engine's ConnectedSince and the injected clock, so a
        // test clock controls it.
        ElapsedText = IsConnected && since is not null
            ? DisplayFormat.Elapsed(_time.GetUtcNow() - since.Value)
            : DisplayFormat.Missing;

        // Counters are read only while connected. Otherwise the formatters receive null.
        var stats = IsConnected ? _connection.GetStats() : null;
        DownloadText = DisplayFormat.Bytes(stats?.DownloadedBytes);
        UploadText = DisplayFormat.Bytes(stats?.UploadedBytes);
        LatencyText = DisplayFormat.Latency(stats?.LatencyMs);

        // Only a signed-in page that has loaded once and is not loading right now refreshes itself.
        if (_session.State != SessionState.Authenticated ||
            _lastLoadStarted is not { } loadStarted ||
            LoadCommand.IsRunning || SyncAccountCommand.IsRunning)
        {
            return;
        }

        var tick = _time.GetUtcNow();
        // Example: a load started at minute 0 and the last sync ran at minute 1. A tick at 2:59
        // does nothing, a tick at 3:00 starts SyncAccount, and a tick at 30:00 starts a full
        // reload instead.
        if (tick - loadStarted >= SyncInterval)
        {
            // Returning here keeps a sync from starting on the same tick. LoadAccountDataAsync
            // resets _lastAccountSync anyway.
            LoadCommand.ExecuteAsync(null);
            return;
        }

        // Between full reloads the subscription alone is read again, more often.
        if (tick - (_lastAccountSync ?? loadStarted) >= AccountSyncInterval)
        {
            SyncAccountCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private async Task SyncAccountAsync(CancellationToken cancellationToken)
    {
        // Stamped before the request, so a failed sync also waits a full interval before
        // RefreshLive tries again.
        _lastAccountSync = _time.GetUtcNow();

        SubscriptionSnapshot subscription;
        try
        {
            subscription = await _subscription.GetSubscriptionAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Both a thrown error and an Error status only raise the flag. The card keeps showing
            // the last values it applied.
            IsSyncFailed = true;
            return;
        }

        if (subscription.Status == SubscriptionStatus.Error)
        {
            IsSyncFailed = true;
            return;
        }

        // Taken before MarkSynced replaces the baseline. When it is null, as on the first sync
        // after sign-in, no reload follows.
        var before = _lastSubscription;
        Subscription.Apply(subscription, _time.GetUtcNow(), signedIn: true);
        MarkSynced(subscription);

        // Re-reading the list is the expensive part and the plan barely ever changes. Only a
        // change of access — revoked, expired, a different plan — is worth the request.
        if (before is not null && ChangesServerAccess(before, subscription) &&
            !LoadCommand.IsRunning)
        {
            // Example: a status going from Active to Expired reloads the list, and that reload
            // then ends in the no-subscription message.
            LoadCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Info being null on both sides compares equal; Info being null on only one side counts as a
    /// change.
    /// </summary>
    private static bool ChangesServerAccess(SubscriptionSnapshot before, SubscriptionSnapshot after) =>
        before.Status != after.Status
        || before.Info?.ExpiresAt != after.Info?.ExpiresAt
        || before.Info?.DevicesLimit != after.Info?.DevicesLimit
        || before.Info?.PlanName != after.Info?.PlanName;

    private void MarkSynced(SubscriptionSnapshot subscription)
    {
        // An Error leaves SyncText and the baseline as they were, so the last good time stays
        // visible next to the failure flag.
        if (subscription.Status == SubscriptionStatus.Error)
        {
            IsSyncFailed = true;
            return;
        }

        _lastSubscription = subscription;
        IsSyncFailed = false;
        // Uses the local clock, formatted as 24-hour hours and minutes.
        SyncText = DisplayFormat.Format(Strings.SyncedAt, _time.GetLocalNow().ToString("HH:mm"));
    }

    public void Dispose()
    {
        // Detaches the handlers attached in the constructor.
        _connection.StateChanged -= OnConnectionChanged;
        _sessionService.StateChanged -= OnSessionChanged;
        _devices.Changed -= OnDevicesChanged;
        _latency.Invalidated -= OnLatencyInvalidated;
    }

    /// <summary>
    /// The probe may raise this off the UI thread, so the work is posted.
    /// </summary>
    private void OnLatencyInvalidated(object? sender, EventArgs e) =>
        _dispatcher.Post(Remeasure);

    private void Remeasure()
    {
        // Old numbers go before the new cycle starts. A result we could not produce is no result.
        foreach (var item in _allServers) item.LatencyMs = null;
        // If the probe is unavailable or the list is empty, no cycle starts and every value stays
        // null.
        StartLatencyMeasurement();
    }

    private void OnDevicesChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(() =>
        {
            // A device change reloads everything, because the device count arrives with the
            // subscription. A load already running is not doubled.
            if (!LoadCommand.IsRunning) LoadCommand.ExecuteAsync(null);
        });

    // A catalog error stays shown while typing; there is no list to filter until a load succeeds.
    partial void OnSearchTextChanged(string value) { if (ServersState != ListState.Error) ApplyFilter(); }

    /// <summary>
    /// Identity is by reference, so only that exact item object is marked selected.
    /// </summary>
    partial void OnSelectedServerChanged(ServerItemViewModel? value)
    {
        // Items from an earlier list are not in _allServers, so their IsSelected is not touched
        // here.
        foreach (var item in _allServers) item.IsSelected = ReferenceEquals(item, value);
        UpdateLocation();
        ToggleConnectionCommand.NotifyCanExecuteChanged();
    }

    // ---- connection -------------------------------------------------------

    private bool CanToggleConnection() =>
        _connection.IsAvailable &&
        (IsConnected || IsInTransition ||
         SelectedServer is not null || (IsAutoEnabled && _allServers.Count > 0));

    /// <summary>
    /// Concurrent executions let the same button send Disconnect while a connect it started is
    /// still awaiting. Otherwise the command would stay disabled until that connect finished.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleConnection), AllowConcurrentExecutions = true)]
    private async Task ToggleConnectionAsync(CancellationToken cancellationToken)
    {
        // Any connected, transitional or in-flight state makes the button act as Disconnect. The
        // pending connect is cancelled before the engine is asked to stop.
        if (IsConnected || IsInTransition || _connectCts is not null)
        {
            ConnectionError = null;
            _connectCts?.Cancel();
            try
            {
                await _connection.DisconnectAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ConnectionError = ex.Message;
            }

            return;
        }

        // With Auto off this is the selected server. With Auto on it is used only after a manual
        // pick. Example: Auto on and the user tapped X, so X is tried first, then at most two
        // ranked servers.
        var preferred = _pickedByHand || !IsAutoEnabled ? SelectedServer?.Server : null;

        // With Auto off and nothing selected, the delegate completes without connecting.
        await RunConnectAsync(ct => IsAutoEnabled
            ? ConnectAutoAsync(preferred, exclude: null, ct)
            : preferred is null
                ? Task.CompletedTask
                : _connection.ConnectAsync(preferred, ct));
    }

    private async Task RunConnectAsync(Func<CancellationToken, Task> connect)
    {
        // A newer connect supersedes the older one. The new source is both stored in the field and
        // disposed by the using when this call ends.
        _connectCts?.Cancel();
        using var cts = _connectCts = new CancellationTokenSource();
        ConnectionError = null;
        try { await connect(cts.Token); }
        catch (OperationCanceledException) { /* cancelled by Disconnect or a newer connect */ }
        catch (Exception ex) { ConnectionError = ex.Message; }
        finally
        {
            // Cleared only if no newer RunConnectAsync has replaced it. Example: call A is
            // cancelled by call B, and A's finally leaves B's source in place.
            if (ReferenceEquals(_connectCts, cts)) _connectCts = null;
        }
    }

    /// <summary>Ranks the servers first, then tries the best few in turn; each one that fails to
    /// connect is reported back to the ranking.</summary>
    private async Task ConnectAutoAsync(VpnServer? preferred, VpnServer? exclude, CancellationToken cancellationToken)
    {
        // The status stays on this text until the engine's next state change runs ApplyConnection.
        StatusText = Strings.AutoMeasuring;

        // The ranking receives every known server. The excluded server and the preferred one are
        // then removed, so the preferred server cannot appear twice.
        var ranked = (await _selection.RankAsync(_allServers.Select(s => s.Server).ToList(), cancellationToken))
            .Where(s => s.Id != exclude?.Id && s.Id != preferred?.Id)
            .ToList();

        // The server the user picked is tried first.
        cancellationToken.ThrowIfCancellationRequested();
        // The preferred server goes in front even when the ranking dropped it.
        if (preferred is not null) ranked.Insert(0, preferred);

        if (ranked.Count == 0)
        {
            // Restores the status text overwritten above from the engine's real state before the
            // error is shown.
            ApplyConnection(_connection.Current);
            ConnectionError = Strings.AutoNoServers;
            return;
        }

        // Example: with five ranked servers, at most the first three are tried.
        foreach (var server in ranked.Take(AutoAttempts))
        {
            // Highlights the server being tried. A server missing from the list leaves the
            // selection unchanged.
            SelectedServer = _allServers.FirstOrDefault(s => s.Server.Id == server.Id) ?? SelectedServer;
            // An attempt that throws is shown and counted as failed like any other, so the next
            // server is still tried.
            try { await _connection.ConnectAsync(server, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { ConnectionError = ex.Message; }

            // ConnectAsync returning does not mean connected; only the engine's current state
            // counts, and anything else is reported as a failure to the ranking before the next
            // server is tried.
            if (_connection.Current.State == ConnectionState.Connected) return;

            // After the last failed attempt the method simply returns. ConnectionError keeps the
            // most recent exception message, if there was one.
            _selection.ReportFailure(server);
        }
    }

    private void OnDropped(ConnectionSnapshot snapshot)
    {
        // Only in Auto and only when the user was not already leaving: pressing Disconnect while
        // a connect was still thinking must stay disconnected, not light up somewhere new.
        if (!IsAutoEnabled || snapshot.Server is not { } failed || _connectCts is not null || !_connection.IsAvailable)
        {
            return;
        }

        // The dropped server is reported to the ranking, and the manual pick is cleared so the new
        // search is not tied to it.
        _selection.ReportFailure(failed);
        _pickedByHand = false;

        // Not awaited. Because it runs through RunConnectAsync, _connectCts is set and a
        // Disconnect press cancels it.
        RunConnectAsync(async ct =>
        {
            await ConnectAutoAsync(preferred: null, exclude: failed, ct);

            if (_connection.Current.State == ConnectionState.Connected)
            {
                // Shown only when the switch succeeded. It names the server that dropped.
                ConnectionError = DisplayFormat.Format(Strings.AutoSwitched, ServerName(failed));
            }
        });
    }

    /// <summary>
    /// Example: the country name followed by " · " and the city, or the country name alone when the
    /// city is empty.
    /// </summary>
    private static string ServerName(VpnServer server) =>
        string.IsNullOrEmpty(server.City) ? server.CountryName : $"{server.CountryName} · {server.City}";

    // ---- servers ----------------------------------------------------------

    [RelayCommand]
    private void SelectServer(ServerItemViewModel? item)
    {
        // A null item is ignored.
        if (item is null) return;

        SelectedServer = item;
        _pickedByHand = true;

        // Choosing another location is the fastest way to change it — do not make the user
        // hunt for a separate "Connect" after they have already made the decision.
        if (_connection.IsAvailable && (IsConnected || IsInTransition || _connectCts is not null))
        {
            // Tapping the server that is already connected or connecting does nothing, so the link
            // is not rebuilt.
            if (_connectionSnapshot.Server?.Id == item.Server.Id && (IsConnected || IsInTransition))
            {
                return;
            }

            // Switching goes straight to ConnectAsync without a disconnect first. An idle
            // connection only changes the selection.
            RunConnectAsync(ct => _connection.ConnectAsync(item.Server, ct));
        }
    }

    [RelayCommand(CanExecute = nameof(IsAutoAvailable))]
    private async Task ToggleAutoAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Requests the opposite of the current flag. A failure is shown, and the read-back
            // below decides what happens next.
            await _selection.SetAutoAsync(!IsAutoEnabled, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ConnectionError = ex.Message;
        }

        // Read back what was actually saved, not what was asked for.
        IsAutoEnabled = _selection.IsAutoEnabled;
        // Turning Auto on drops the manual preference, so ranking decides.
        if (IsAutoEnabled) _pickedByHand = false;
        ToggleConnectionCommand.NotifyCanExecuteChanged();
        UpdateLocation();

        // Turning the switcher on is an instruction to find a server — without this the user
        // switches it on and nothing happens until they go hunting for the Connect button.
        if (!IsAutoEnabled || !_connection.IsAvailable || _allServers.Count == 0 ||
            IsConnected || IsInTransition || _connectCts is not null)
        {
            return;
        }

        // Awaited, unlike the drop path, so this command stays running until the search ends.
        await RunConnectAsync(ct => ConnectAutoAsync(preferred: null, exclude: null, ct));
    }

    // ---- pages ------------------------------------------------------------

    public override void OnActivated()
    {
        // Entering Home reloads the page.
        if (!LoadCommand.IsRunning) LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenStore() => _navigation.Navigate(AppPage.Store);

    [RelayCommand]
    private void OpenBalance() => _navigation.Navigate(AppPage.Balance);

    [RelayCommand]
    private void OpenDevices() => _navigation.Navigate(AppPage.Devices);

    [RelayCommand(CanExecute = nameof(CanOpenSupport))]
    private async Task OpenSupportAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The link is fetched on each press. A null link means nothing opens.
            var link = await _support.GetSupportUriAsync(cancellationToken);
            if (link is not null) await _launcher.OpenAsync(link);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Shown in the connection error line; the page has no separate line for support
            // errors.
            ConnectionError = DisplayFormat.Format(Strings.SupportUnavailable, ex.Message);
        }
    }

    /// <summary>Support is offered only where a cabinet address is configured.</summary>
    private bool CanOpenSupport() => _support.CabinetUri is not null;

    // ---- session / login --------------------------------------------------

    private bool CanSignIn() =>
        _sessionService.IsAvailable && !Profile.IsSignedIn && !Profile.IsLoginPending;

    /// <summary>
    /// Enabled only when the session service is available and the profile is neither signed in nor
    /// pending. ApplySessionToCards re-queries this after each session change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        try
        {
            var link = await _sessionService.BeginLoginAsync(cancellationToken);
            // Only the link opens here. The signed-in state arrives later through StateChanged and
            // ApplySession.
            await _launcher.OpenAsync(link);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The error appears on the profile card, not in the connection line.
            Profile.ShowError(DisplayFormat.Format(Strings.LoginStartFailed, ex.Message));
        }
    }

    /// <summary>Opens the pending sign-in link again, for a user who left it unfinished.</summary>
    [RelayCommand]
    private async Task ReopenTelegramAsync()
    {
        // When no sign-in is pending, nothing happens.
        if (_sessionService.PendingLoginUri is { } link) await _launcher.OpenAsync(link);
    }

    [RelayCommand]
    private void CancelSignIn() => _sessionService.CancelLogin();

    private bool CanSignOut() => Profile.IsSignedIn;

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // A running or pending connection goes down before the session does.
        _connectCts?.Cancel();
        // The pending connect is cancelled first, so it cannot complete after the session has
        // ended.
        if (IsConnected || IsInTransition)
        {
            try
            {
                await _connection.DisconnectAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The engine refusing to stop is not a reason to keep the account signed in.
                ConnectionError = ex.Message;
            }
        }

        // Unlike the disconnect above, a failure here is not caught.
        await _sessionService.SignOutAsync(cancellationToken);
    }

    /// <summary>
    /// A retry is a full load, which reads the session again first.
    /// </summary>
    [RelayCommand]
    private Task RetrySessionAsync() => LoadCommand.ExecuteAsync(null);

    private void OnSessionChanged(object? sender, SessionSnapshot snapshot) =>
        _dispatcher.Post(() => ApplySession(snapshot));

    private void ApplySession(SessionSnapshot snapshot)
    {
        // Taken before the snapshot is replaced, to detect a crossing of the authenticated
        // boundary.
        var wasAuthenticated = _session.State == SessionState.Authenticated;
        _session = snapshot;
        ApplySessionToCards();

        // Reloads only when authentication is gained or lost. Example: Pending to Authenticated
        // reloads, while Pending to Failed only refreshes the cards.
        if (snapshot.State == SessionState.Authenticated != wasAuthenticated && !LoadCommand.IsRunning)
        {
            LoadCommand.ExecuteAsync(null);
        }
    }

    private void ApplySessionToCards()
    {
        // Leaving the authenticated state clears the sync line and the baseline, so the next
        // account's first sync does not compare against this one.
        if (_session.State != SessionState.Authenticated)
        {
            SyncText = string.Empty;
            IsSyncFailed = false;
            _lastSubscription = null;
        }

        Profile.Apply(_session, _sessionService.IsAvailable);
        UpdateGreeting();
        // These commands' CanExecute reads Profile, which was just updated.
        CopyIdCommand.NotifyCanExecuteChanged();
        SignInCommand.NotifyCanExecuteChanged();
        SignOutCommand.NotifyCanExecuteChanged();
    }

    private bool CanCopyId() => Profile.TelegramId is not null;

    /// <summary>
    /// Enabled only while an Id exists, which is why the value is read without a null check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyId))]
    private Task CopyIdAsync() => _clipboard.SetTextAsync(Profile.TelegramId!.Value.ToString());

    // ---- latency ----------------------------------------------------------

    /// <summary>Starts a cycle of measurements. The previous cycle is cancelled by the next one,
    /// not disposed.</summary>
    private void StartLatencyMeasurement()
    {
        // Cancelled before the availability check, so the old cycle is told to stop even when no
        // new one starts.
        _latencyCts?.Cancel();
        if (!_latency.IsAvailable || _allServers.Count == 0) return;

        var cts = _latencyCts = new CancellationTokenSource();
        // A copy, so a reload that replaces _allServers does not change which items this cycle
        // writes to.
        var items = _allServers.ToList();
        _measurementsStarted++;
        IsMeasuringLatency = true;
        // Not awaited. Results come back through the dispatcher.
        MeasureAsync(items, cts.Token);
    }

    private bool CanCheckLatency() =>
        _latency.IsAvailable && _allServers.Count > 0 && !IsMeasuringLatency;

    /// <summary>If invalidating the probe does not start a new cycle, one is started here, so
    /// asking again always produces a number.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckLatency))]
    private void CheckLatency()
    {
        // Compares the counter before and after Invalidate. If no cycle started in between,
        // Remeasure is called here directly.
        var before = _measurementsStarted;
        _latency.Invalidate();
        if (_measurementsStarted == before) Remeasure();
    }

    private async Task MeasureAsync(IReadOnlyList<ServerItemViewModel> items, CancellationToken cancellationToken)
    {
        // A server missing from the result, or without a positive value, is unknown — never a
        // made-up number.
        IReadOnlyDictionary<string, int?> results;
        try
        {
            // One call for the whole list. Results are keyed by server Id.
            results = await _latency.MeasureAsync(items.Select(i => i.Server).ToList(), cancellationToken);
        }
        catch (Exception)
        {
            // Only the latest cycle clears the flag; a superseded one leaves it to its successor.
            _dispatcher.Post(() => { if (_latencyCts?.Token == cancellationToken) IsMeasuringLatency = false; });
            // Any failure, cancellation included, leaves the items' values as they were.
            return;
        }

        _dispatcher.Post(() =>
        {
            foreach (var item in items)
            {
                // Example: results hold a=42 and b=0 and have no entry for c, so a shows 42 while
                // b and c become null.
                item.LatencyMs = results.TryGetValue(item.Server.Id, out var r) && r is > 0 ? r : null;
            }

            // An older cycle that finishes after a newer one started leaves the flag to the newer one.
            if (_latencyCts?.Token == cancellationToken) IsMeasuringLatency = false;
        });
    }

    private void ApplyFilter()
    {
        // The view is rebuilt in _allServers order. Each item's Matches decides whether the search
        // text keeps it.
        VisibleServers.Clear();
        foreach (var item in _allServers.Where(s => s.Matches(SearchText)))
        {
            VisibleServers.Add(item);
        }

        if (_allServers.Count == 0)
        {
            ServersState = ListState.Empty;
            // Checked in order: the signed-out message, then the no-access reason, then catalog
            // availability.
            ServersMessage = _session.State != SessionState.Authenticated
                ? Strings.ServersEmptySignedOut
                : _serversEmptyReason ?? (_catalog.IsAvailable ? Strings.ServersEmpty : Strings.ServersNotImplemented);
        }
        else
        {
            ServersState = ListState.Ready;
            // The list is non-empty but the search hides every item, so the no-matches message is
            // shown.
            ServersMessage = VisibleServers.Count == 0 ? Strings.ServersNoMatches : string.Empty;
        }

        OnPropertyChanged(nameof(IsServersMessageVisible));
    }

    /// <summary>The reason in words, not the status code we received.</summary>
    private static string CatalogErrorText(ServerCatalogException ex) => ex.Error switch
    {
        ServerCatalogError.NoSubscription => Strings.ServersNoSubscription,
        ServerCatalogError.LinkHidden => Strings.ServersLinkHidden,
        ServerCatalogError.CryptoLinkOnly => Strings.ServersCryptoOnly,
        ServerCatalogError.InsecureLink => Strings.ServersInsecureLink,
        ServerCatalogError.Network => Strings.ServersNetworkError,
        ServerCatalogError.UnsupportedFormat => Strings.ServersUnsupportedFormat,
        ServerCatalogError.EmptyResponse => Strings.ServersEmptyResponse,
        ServerCatalogError.PanelMessage when !string.IsNullOrEmpty(ex.Detail) =>
            DisplayFormat.Format(Strings.ServersPanelMessage, ex.Detail),
        _ => Strings.ServersError,
    };

    // ---- connection -------------------------------------------------------

    private void OnConnectionChanged(object? sender, ConnectionSnapshot snapshot) =>
        _dispatcher.Post(() => ApplyConnection(snapshot));

    private void ApplyConnection(ConnectionSnapshot snapshot)
    {
        // Read before the snapshot is replaced; drop handling needs the previous state.
        var wasConnected = _connectionSnapshot.State == ConnectionState.Connected;
        _connectionSnapshot = snapshot;

        ConnectionState = snapshot.State;
        IsConnected = snapshot.State == ConnectionState.Connected;
        IsInTransition = ConnectionText.IsTransition(snapshot.State);
        IsFailed = snapshot.State == ConnectionState.Failed;
        StatusText = ConnectionText.Status(snapshot.State);

        if (snapshot.Error is not null)
        {
            // A snapshot without an error does not clear an earlier message.
            ConnectionError = snapshot.Error;
        }

        ConnectButtonText = IsConnected || IsInTransition ? Strings.Disconnect : Strings.Connect;
        // The engine being unavailable outranks the missing-selection hint. UpdateLocation may
        // refine the hint right after.
        ConnectHint = !_connection.IsAvailable
            ? Strings.EngineUnavailable
            : SelectedServer is null && !IsConnected && !IsInTransition ? Strings.NoServerSelected : string.Empty;

        UpdateLocation();
        UpdateGreeting();
        // Besides updating the counters, this can start a due reload or sync.
        RefreshLive();
        ToggleConnectionCommand.NotifyCanExecuteChanged();

        if (snapshot.Dropped && wasConnected)
        {
            // Only a drop from Connected triggers the switch. A failure while still connecting is
            // handled by ConnectAutoAsync's own loop.
            OnDropped(snapshot);
        }
    }

    private void UpdateLocation()
    {
        // The engine's server wins over the selection, so the shown location is where the traffic
        // actually goes.
        var server = _connectionSnapshot.Server ?? SelectedServer?.Server;

        HasLocation = server is not null;
        LocationCountryCode = server?.CountryCode ?? string.Empty;
        LocationCountry = server?.CountryName ?? string.Empty;
        // Example: with no server and Auto on, the city line reads the Auto placeholder instead of
        // the no-location text.
        LocationCity = server?.City ?? (IsAutoEnabled ? Strings.AutoWillPick : Strings.NoLocation);
        HasLocationCity = !string.IsNullOrEmpty(server?.City);

        // The city row shows when a city is known, or when there is no location yet and the
        // placeholder text fills it.
        ShowLocationCity = server is null || HasLocationCity;

        // Changes the hint only when idle with the engine available. In Auto mode no selection is
        // needed, so the hint stays empty.
        if (_connection.IsAvailable && !IsConnected && !IsInTransition)
        {
            ConnectHint = SelectedServer is null && !IsAutoEnabled ? Strings.NoServerSelected : string.Empty;
        }
    }

    private void UpdateGreeting()
    {
        // Both the authenticated state and a profile are required, which keeps the greeting clear
        // of a null profile.
        var signedIn = _session.State == SessionState.Authenticated && _session.Profile is not null;
        GreetingTitle = signedIn
            ? DisplayFormat.Format(Strings.GreetingWithName, _session.Profile!.DisplayName)
            : Strings.GreetingAnonymous;

        // The subtitle changes with the connection only once signed in; ApplyConnection calls this
        // for that reason.
        GreetingSubtitle = !signedIn
            ? Strings.SubtitleSignIn
            : IsConnected ? Strings.SubtitleProtected : Strings.SubtitleNotConnected;
    }
}
