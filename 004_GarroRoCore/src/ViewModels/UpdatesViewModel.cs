/*
 * Binds the update service to the updates panel: each Changed snapshot is posted to the UI
 * dispatcher and becomes the source of every displayed property and command state. Check and
 * Install run through RunAsync, which allows one operation at a time under a token linked to the
 * panel's lifetime, so Cancel and Dispose both reach it. Start launches a background schedule that
 * uses the same path, and Dispose cancels everything before unsubscribing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.Updates;

namespace GarroRo.Core.ViewModels;

public sealed partial class UpdatesViewModel : ObservableObject, IDisposable
{
    private readonly IAppUpdateService _updates;
    private readonly IUiDispatcher _dispatcher;
    private readonly IExternalLauncher _launcher;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Non-null only while a command or scheduled check runs; Cancel cancels this source.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Parent of every operation token and of the schedule, cancelled by Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private UpdateSnapshot _snapshot;
    private Task? _schedule;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BannerVisible))]
    private string? _resultText;

    public UpdatesViewModel(IAppUpdateService updates, IUiDispatcher dispatcher,
        IExternalLauncher launcher, ISettingsStore settings)
    {
        _updates = updates;
        _dispatcher = dispatcher;
        _launcher = launcher;
        _settings = settings;
        _snapshot = updates.Current;
        updates.Changed += OnChanged;
    }

    public bool Automatic
    {
        get => _settings.Load().CheckAppUpdates;
        set
        {
            // Loads the settings again before saving, so only CheckAppUpdates changes.
            _settings.Save(_settings.Load() with { CheckAppUpdates = value });
            OnPropertyChanged();
        }
    }
    public bool IsEnabled => _snapshot.State != UpdateState.Disabled;
    public bool IsBusy => _snapshot.State is UpdateState.Checking
        or UpdateState.Downloading or UpdateState.Verifying
        or UpdateState.Preparing or UpdateState.Installing;
    public bool CanCheck => IsEnabled && !IsBusy;
    /// <summary>
    /// With AppUpdateService, ReleaseNotes is non-null only while a checked release is held, so a
    /// stale Version alone cannot enable Install.
    /// </summary>
    public bool CanInstall => !IsBusy && _snapshot.Version is not null && _updates.ReleaseNotes is not null;
    /// <summary>
    /// Cancel is withheld once Installing starts, since the installer has already been given the
    /// packages.
    /// </summary>
    public bool CanCancel => IsBusy && _snapshot.State != UpdateState.Installing;
    public bool HasNotes => _updates.ReleaseNotes is not null;
    public bool BannerVisible => _snapshot.Version is not null || ResultText is not null;
    public bool HasProgress => IsBusy;
    /// <summary>
    /// A bar with a known size is shown only for Downloading or Preparing with Total above zero.
    /// </summary>
    public bool Indeterminate => _snapshot.Total == 0 || _snapshot.State is not
        (UpdateState.Downloading or UpdateState.Preparing);
    /// <summary>
    /// Example: Received 52428800 of Total 104857600 gives 50.
    /// </summary>
    public double Percent => _snapshot.Total == 0 ? 0 : 100.0 * _snapshot.Received / _snapshot.Total;
    public string VersionText => _snapshot.Version is null ? "" : "v" + _snapshot.Version;
    /// <summary>
    /// Example: Received 5242880, Total 20971520 and 1048576 bytes per second display as 5.0 / 20.0
    /// МБ · 1.0 МБ/с, using the current culture's decimal separator.
    /// </summary>
    public string ProgressText => Indeterminate ? ""
        : $"{_snapshot.Received / 1024.0 / 1024:F1} / {_snapshot.Total / 1024.0 / 1024:F1} МБ · {_snapshot.BytesPerSecond / 1024.0 / 1024:F1} МБ/с";
    public string Status => _snapshot.State switch
    {
        UpdateState.Disabled => Strings.UpdateDisabled,
        UpdateState.Checking => Strings.UpdateChecking,
        UpdateState.UpToDate => Strings.UpdateCurrent,
        UpdateState.Available => Strings.UpdateAvailable,
        UpdateState.Downloading => Strings.UpdateDownloading,
        UpdateState.Verifying => Strings.UpdateVerifying,
        UpdateState.Preparing => Strings.UpdatePreparing,
        UpdateState.Installing => Strings.UpdateInstalling,
        UpdateState.Cancelled => Strings.UpdateCancelled,
        UpdateState.Failed => _snapshot.Error == "blocked-release"
            ? Strings.UpdateBlocked : Strings.UpdateFailed,
        _ => Strings.UpdateIdle,
    };
    /// <summary>
    /// An unknown outcome string is shown as a failure, and both restart outcomes share one
    /// message.
    /// </summary>
    public void ShowResult(UpdateResult result) => ResultText = result.Outcome switch
    {
        "succeeded" => Strings.UpdaterComplete + " · v" + result.Version,
        "rolled-back" => Strings.UpdaterRestored,
        "restart-required" or "rollback-restart-required" => Strings.UpdaterReboot,
        _ => Strings.UpdaterFailed,
    };

    [RelayCommand]
    private void DismissResult() => ResultText = null;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => RunAsync(_updates.CheckAsync);
    [RelayCommand(CanExecute = nameof(CanInstall))]
    private Task InstallAsync() => RunAsync(_updates.InstallAsync);
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _operation?.Cancel();
    [RelayCommand(CanExecute = nameof(HasNotes))]
    private Task NotesAsync() => _updates.ReleaseNotes is { } notes
        ? _launcher.OpenAsync(notes) : Task.CompletedTask;

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A second call while one runs is ignored, so a manual check during a scheduled one does
        // nothing.
        if (_operation is not null) return;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = cts;
        try { await action(cts.Token); }
        finally { _operation = null; }
    }

    /// <summary>
    /// The ??= keeps a repeated Start from starting a second loop.
    /// </summary>
    public void Start() => _schedule ??= ScheduleAsync(_lifetime.Token);
    private async Task ScheduleAsync(CancellationToken ct)
    {
        try
        {
            // First check waits 45 seconds after start, then repeats every 24 hours; the setting
            // is read each time so turning it off stops later checks. The check runs as the panel's
            // operation, so Cancel reaches it.
            await Task.Delay(TimeSpan.FromSeconds(45), ct);
            while (!ct.IsCancellationRequested)
            {
                // If another operation is running, RunAsync returns at once and this round's check
                // is skipped until the next day.
                if (Automatic && IsEnabled) await RunAsync(_updates.CheckAsync);
                await Task.Delay(TimeSpan.FromHours(24), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
    /// <summary>
    /// Posted because Changed may fire off the UI thread; the empty name tells bindings that every
    /// property changed.
    /// </summary>
    private void OnChanged(object? sender, UpdateSnapshot snapshot) => _dispatcher.Post(() =>
    {
        _snapshot = snapshot;
        OnPropertyChanged(string.Empty);
        CheckCommand.NotifyCanExecuteChanged();
        InstallCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        NotesCommand.NotifyCanExecuteChanged();
    });

    public void Dispose()
    {
        // Cancelling before disposing stops the schedule and any running operation while their
        // linked tokens are still valid.
        _lifetime.Cancel();
        _updates.Changed -= OnChanged;
        _lifetime.Dispose();
    }
}
