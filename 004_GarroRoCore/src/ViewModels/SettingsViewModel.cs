using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>
/// Server-agnostic controls: the running service state and the two privileged
/// protection modes, RU-direct routing, the ping method, updates and About.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly ISettingsStore _settings;
    private readonly IConnectionModes _modes;
    private readonly IKillSwitchControl _killSwitch;
    private readonly IPrivilegedService _service;
    private readonly IServiceInstaller _installer;
    private readonly IConnectionManager _connection;
    private readonly ILatencyProbe _latency;
    private readonly IRoutingService _routing;
    private readonly IAboutDocuments _documents;
    private readonly IExternalLauncher _launcher;

    public SettingsViewModel(
        ISettingsStore settings,
        IConnectionModes modes,
        IKillSwitchControl killSwitch,
        IPrivilegedService service,
        IServiceInstaller installer,
        IConnectionManager connection,
        ILatencyProbe latency,
        IRoutingService routing,
        AppInfo appInfo,
        IAboutDocuments documents,
        IExternalLauncher launcher,
        UpdatesViewModel? updates = null)
        : base(AppPage.Settings)
    {
        _settings = settings;
        _modes = modes;
        _killSwitch = killSwitch;
        _service = service;
        _installer = installer;
        _connection = connection;
        _latency = latency;
        _routing = routing;
        AppInfo = appInfo;
        _documents = documents;
        _launcher = launcher;
        Updates = updates;
        // The toggles start from what the services report, not from a stored copy on this screen.
        _ruDirectEnabled = routing.IsRuDirectEnabled;

        _tunEnabled = modes.TunEnabled;
        // The ping method is the one value taken from the settings store rather than from a live
        // service.
        _pingMethod = settings.Load().PingMethod;
        PingOptions =
        [
            new PingOptionViewModel(
                PingMethod.ProxyGet,
                Strings.PingProxyGet,
                Strings.PingProxyGetHint),
            new PingOptionViewModel(
                PingMethod.ProxyHead,
                Strings.PingProxyHead,
                Strings.PingProxyHeadHint),
            new PingOptionViewModel(
                PingMethod.Tcp,
                Strings.PingTcp,
                Strings.PingTcpHint),
            new PingOptionViewModel(
                PingMethod.Icmp,
                Strings.PingIcmp,
                Strings.PingIcmpHint),
        ];
        // Runs after PingOptions is built, so the remembered method shows as selected from the
        // first render.
        SyncPingOptions();

        // Mirror the kill switch's own state, so the screen and the protection
        // service cannot disagree about whether the switch is on.
        _killSwitchEnabled = killSwitch.IsEnabled;
    }

    public string Title => Strings.NavSettings;

    /// <summary>
    /// The program's own updates. Null in a build with updating disabled — the
    /// section is then omitted outright rather than rendered empty.
    /// </summary>
    public UpdatesViewModel? Updates { get; }

    public IReadOnlyList<PingOptionViewModel> PingOptions { get; }

    /// <summary>The program's public identity, for the About section.</summary>
    public AppInfo AppInfo { get; }

    /// <summary>The version line; it matches the title the operating system shows.</summary>
    public string VersionText => DisplayFormat.Format(Strings.AboutVersion, AppInfo.Version);

    /// <summary>Whether the build carries a copyright line to show.</summary>
    public bool HasCopyright => !string.IsNullOrWhiteSpace(AppInfo.Copyright);

    /// <summary>
    /// Whether a repository address was stamped in. A build without one shows no
    /// link rather than a dead button.
    /// </summary>
    public bool HasSourceCode => AppInfo.SourceCodeUrl is not null;

    /// <summary>Whether a licence or notice document is currently on screen.</summary>
    public bool IsDocumentOpen => DocumentText is not null;

    /// <summary>
    /// Shows the program's license right here in the window.
    /// </summary>
    [RelayCommand]
    private Task OpenLicenseAsync(CancellationToken cancellationToken) =>
        ShowDocumentAsync(AboutDocument.License, Strings.AboutLicense, cancellationToken);

    /// <summary>Takes the open document off the screen.</summary>
    [RelayCommand]
    private void CloseDocument() => DocumentText = null;

    /// <summary>
    /// Opens the address stamped in at build time in the person's own browser. Once
    /// there is nowhere it genuinely points to, the button simply stops appearing.
    /// </summary>
    [RelayCommand]
    private async Task OpenSourceCodeAsync()
    {
        // Without a stamped address the command does nothing; the button is hidden in that case
        // anyway.
        if (AppInfo.SourceCodeUrl is { } address)
            await _launcher.OpenAsync(address);
    }

    private async Task ShowDocumentAsync(
        AboutDocument document,
        string title,
        CancellationToken cancellationToken)
    {
        // The title is set before the read, so it is already in place when the text appears.
        DocumentTitle = title;

        var text = await _documents.ReadAsync(document, cancellationToken);
        // When the read returns null, the screen shows the missing-document message with the
        // document's file name instead, so an open document always has text.
        DocumentText = text
            ?? DisplayFormat.Format(Strings.AboutDocumentMissing,
                FileAboutDocuments.FileName(document));
    }

    /// <summary>
    /// A snapshot of the service at the moment the settings screen is opened: whether
    /// the service is there for an action, and whether the kill switch is still keeping
    /// the network closed from a connection that is no longer being made.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleTunCommand), nameof(ToggleKillSwitchCommand))]
    private bool _isServiceRunning;

    [ObservableProperty]
    private bool _tunEnabled;

    /// <summary>The switch starts from what the protection service actually enforced.</summary>
    [ObservableProperty]
    private bool _killSwitchEnabled;

    [ObservableProperty]
    private bool _ruDirectEnabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleRuDirectCommand))]
    private bool _isRoutingBusy;

    /// <summary>
    /// Whether the kill switch is still holding the network closed with nothing to be
    /// connected. Shown as its own state, not as a report of failure: it is doing exactly
    /// what it was asked to do, and the person reading the screen should not have to hunt
    /// for a way to undo that in order to reach the options screen.
    /// </summary>
    [ObservableProperty]
    private bool _isKillSwitchBlocking;

    [ObservableProperty]
    private string? _errorText;

    /// <summary>How a listed server's latency is measured; remembered between sessions.</summary>
    [ObservableProperty]
    private PingMethod _pingMethod;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallServiceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTunCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleKillSwitchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReleaseKillSwitchCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _serviceStatusText = Strings.ServiceChecking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDocumentOpen))]
    private string? _documentText;

    [ObservableProperty]
    private string _documentTitle = string.Empty;

    // ── Routing ───────────────────────────────────────────────────────────

    private bool CanToggleRuDirect() => _routing.IsRuDirectAvailable && !IsRoutingBusy;

    [RelayCommand(CanExecute = nameof(CanToggleRuDirect))]
    private async Task ToggleRuDirectAsync(CancellationToken cancellationToken)
    {
        // While this is set, CanToggleRuDirect is false, so a second click cannot start an
        // overlapping change.
        IsRoutingBusy = true;
        ErrorText = null;

        try
        {
            await _routing.SetRuDirectAsync(!RuDirectEnabled, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than shown as an error; the finally block still
            // re-reads the state and clears the busy flag.
            throw;
        }
        catch (Exception ex)
        {
            ErrorText = DisplayFormat.Format(Strings.SettingsActionFailed, ex.Message);
        }
        finally
        {
            // Re-read in finally so the switch shows what routing actually holds after success,
            // failure or cancellation alike, never the value that was only requested.
            RuDirectEnabled = _routing.IsRuDirectEnabled;
            IsRoutingBusy = false;
        }
    }

    /// <summary>
    /// Remembers the chosen method and carries out no test of its own: the bar that
    /// is already on the servers list does that the moment its answer is read.
    /// </summary>
    [RelayCommand]
    private void SelectPingMethod(PingOptionViewModel? option)
    {
        if (option is null || option.Method == PingMethod)
            return;

        // The store is written before the property changes, so anything that loads settings after
        // the switch already sees the new method. Choosing the current method or passing null
        // writes nothing.
        _settings.Save(_settings.Load() with { PingMethod = option.Method });
        PingMethod = option.Method;

        // Answers measured by the other kind of probe are not comparable: a proxy
        // round trip and a raw handshake run at very different scales. Without this
        // the bars would go on showing the old units, which would make the choice
        // look as though it had no effect at all.
        _latency.Invalidate();

        // Only one option may be marked selected, and it must match PingMethod; re-marking every
        // option keeps that true after each change.
        SyncPingOptions();
    }

    private void SyncPingOptions()
    {
        foreach (var option in PingOptions)
            option.IsSelected = option.Method == PingMethod;
    }

    /// <summary>
    /// The refresh is started and not awaited; the screen shows the checking text until the status
    /// comes back.
    /// </summary>
    public override void OnActivated() => RefreshCommand.ExecuteAsync(null);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var status = await _service.GetStatusAsync(cancellationToken);
        IsServiceRunning = status is not null;
        // Blocking means the service reports the kill switch active while no connection is up. A
        // null status, meaning the service is absent, always counts as not blocking.
        IsKillSwitchBlocking = status?.KillSwitchActive == true
            && _connection.Current.State != ConnectionState.Connected;
        ServiceStatusText = status is null
            ? Strings.ServiceNotInstalled
            : Strings.ServiceRunning;

        // Re-read rather than trusting what the window remembered being clicked last
        // time: the setting can be changed from outside this screen (`cymetor-guardd tun …`,
        // an onboarding run), and a screen that contradicts the engine definitely looks broken.
        TunEnabled = _modes.TunEnabled;
        KillSwitchEnabled = _killSwitch.IsEnabled;
        RuDirectEnabled = _routing.IsRuDirectEnabled;
        // IsServiceRunning only notifies the two toggle commands, so Install is refreshed here by
        // hand; otherwise its button would keep the enabled state from before this check.
        InstallServiceCommand.NotifyCanExecuteChanged();
    }

    private bool CanInstall() => !IsBusy && !IsServiceRunning;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallServiceAsync(CancellationToken cancellationToken)
    {
        await RunAsync(async () =>
        {
            var installed = await _installer.InstallAsync(cancellationToken);
            // A false result from the installer is shown as an error; it is not thrown.
            if (!installed)
                ErrorText = Strings.ServiceInstallFailed;

            // Refreshes even when installation reported failure, so the status line follows the
            // service's real state rather than the attempt.
            await RefreshAsync(cancellationToken);
        });
    }

    private bool CanChangeProtection() => !IsBusy && IsServiceRunning;

    [RelayCommand(CanExecute = nameof(CanChangeProtection))]
    private Task ToggleTunAsync(CancellationToken cancellationToken) =>
        RunAsync(async () =>
        {
            await _modes.SetTunAsync(!TunEnabled, cancellationToken);
            // Reads back from the modes after setting, so the switch shows what was applied rather
            // than what was asked for.
            TunEnabled = _modes.TunEnabled;
        });

    /// <remarks>
    /// Flips the saved setting. Turning it off releases the block at once; turning it on
    /// takes effect right away when a connection is up, and otherwise at the next one.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanChangeProtection))]
    private Task ToggleKillSwitchAsync(CancellationToken cancellationToken) =>
        RunAsync(async () =>
        {
            // The new value comes from the switch as currently shown and is saved before any call
            // to the service.
            var enabled = !KillSwitchEnabled;
            _settings.Save(_settings.Load() with { KillSwitchEnabled = enabled });
            KillSwitchEnabled = enabled;

            // Turning the switch on with no connection up only saves the setting; the block is
            // applied at the next connection.
            try
            {
                if (!enabled)
                {
                    await _killSwitch.ReleaseAsync(cancellationToken);
                }
                else if (_connection.Current.State == ConnectionState.Connected)
                {
                    // Already being protected when it is switched on: the block takes effect
                    // now rather than at the next connection.
                    await _killSwitch.ActivateAsync(cancellationToken);
                }
            }
            finally
            {
                // Refreshing afterwards updates the blocking state, which either branch may have
                // changed, and a failed call may have left.
                await RefreshAsync(cancellationToken);
            }
        });

    /// <summary>
    /// Unlike the toggles, release does not require IsServiceRunning; only a running action holds
    /// it back.
    /// </summary>
    private bool CanRelease() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRelease))]
    private Task ReleaseKillSwitchAsync(CancellationToken cancellationToken) =>
        RunAsync(async () =>
        {
            await _killSwitch.ReleaseAsync(cancellationToken);
            await RefreshAsync(cancellationToken);
        });

    private async Task RunAsync(Func<Task> action)
    {
        // IsBusy disables Install, both toggles and Release together, so only one privileged
        // action runs at a time.
        IsBusy = true;
        ErrorText = null;

        try
        {
            await action();
        }
        catch (Exception ex) when (ex is PrivilegedServiceException or NotSupportedException)
        {
            ErrorText = DisplayFormat.Format(Strings.SettingsActionFailed, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
