/*
 * Starts the desktop UI: builds the service container around the main window, wires up the shell
 * view model, tray, one-second live refresh and update checks, and keeps the process running until
 * an explicit shutdown. Exit requests go through RequestExitAsync. It disconnects the VPN and,
 * when the Windows service is installed, checks through that service that the tunnel and kill
 * switch are off before asking the tray to exit. After an update restart, the Opened handler waits
 * for the updater's result file and shows it once. When the lifetime exits, a time-limited
 * disconnect runs before the container is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using GarroRo.Core.Connection;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;
using GarroRo.Core.Updates;
using GarroRo.Core.ViewModels;
using GarroRo.Platform;
using GarroRo.Views;

namespace GarroRo
{
    public class App : Application
    {
        /// <summary>
        /// Null until OnFrameworkInitializationCompleted runs under a classic desktop lifetime;
        /// RequestExitAsync returns early while it is null.
        /// </summary>
        private ServiceProvider _services;
        private DispatcherTimer _liveTimer;
        private TrayController _tray;
        /// <summary>
        /// Stops repeated exit requests from starting overlapping shutdowns; it is reset in finally
        /// so a failed attempt can be retried.
        /// </summary>
        private bool _exitInProgress;
        public static void ShowMainWindow() => (Current as App)?._tray?.ShowWindow();
        /// <summary>
        /// The returned task is not awaited; failures are caught and logged inside
        /// RequestExitAsync.
        /// </summary>
        public static void ExitApplication() { if (Current is App application) application.RequestExitAsync(); }
        private async Task RequestExitAsync()
        {
            if (_exitInProgress || _services is null) return;
            _exitInProgress = true;
            var window = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // Disabling the window blocks user input while the shutdown checks run.
            if (window is not null) window.IsEnabled = false;
            try
            {
                var connections = _services.GetRequiredService<IConnectionManager>();
                // WaitAsync throws TimeoutException after 60 seconds, which lands in the catch
                // below and cancels the exit.
                await connections.DisconnectAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));
                if (connections.Current.Error is not null || connections.Current.State != Core.Domain.ConnectionState.Disconnected)
                    throw new InvalidOperationException("VPN shutdown did not complete.");
                // The service check runs only when the service executable exists under Program
                // Files; a null status, a running tunnel or an active kill switch cancels the
                // exit.
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GarroRo Service", "GarroRo.Service.exe")))
                {
                    var status = await _services.GetRequiredService<IPrivilegedService>().GetStatusAsync(CancellationToken.None);
                    if (status is null || status.TunRunning || status.KillSwitchActive) throw new InvalidOperationException("Cannot confirm service shutdown state.");
                }
                _tray?.Exit();
            }
            catch (Exception error) { ErrorLog.Write(error); _services.GetRequiredService<UpdatesViewModel>().ShowResult(new UpdateResult("", "failed", DateTimeOffset.UtcNow)); }
            finally { _exitInProgress = false; if (window is not null) window.IsEnabled = true; }
        }
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                Dispatcher.UIThread.UnhandledException += (_, e) =>
                {
                    ErrorLog.Write(e.Exception);
                    e.Handled = true;
                };
                var window = new MainWindow();
                _services = AppServices.Build(window);
                var shell = _services.GetRequiredService<ShellViewModel>();
                window.DataContext = shell;
                lifetime.MainWindow = window;
                // Closing the main window does not end the process; shutdown happens only through
                // an explicit shutdown call.
                lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _tray = new TrayController(this, window, shell, lifetime);
                // GetService rather than GetRequiredService, since this manager may be absent from
                // the container; its recovery runs on a thread-pool thread and is not awaited.
                var engineConnection = _services.GetService<EngineConnectionManager>();
                if (engineConnection is not null)
                    _ = Task.Run(engineConnection.RecoverAsync);

                shell.StartAsync();
                shell.Dashboard.LoadCommand.ExecuteAsync(null);
                // Background priority keeps the once-per-second live refresh behind input and
                // rendering work.
                _liveTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => shell.Dashboard.RefreshLive());
                _liveTimer.Start();
                var updates = _services.GetRequiredService<UpdatesViewModel>();
                updates.Start();
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        if (Environment.GetCommandLineArgs().Contains("--update-request"))
                        {
                            // Takes the argument after the flag as the request file path; if the
                            // flag comes last, the index is out of range and the catch below logs
                            // the exception.
                            var path = Environment.GetCommandLineArgs()[Array.IndexOf(Environment.GetCommandLineArgs(), "--update-request") + 1];
                            var request = UpdatePaths.ReadRequest(path);
                            // With the service installed, its reported version must equal this
                            // assembly's three-part version, e.g. 2.4.1 from 2.4.1.0.
                            if (request.ServiceInstalled && (await _services.GetRequiredService<IPrivilegedService>().GetStatusAsync(CancellationToken.None))?.ApplicationVersion != typeof(App).Assembly.GetName().Version!.ToString(3))
                                throw new InvalidOperationException("Updated service is not ready.");
                            WindowsUpdateInstaller.AcknowledgeStartup(Environment.GetCommandLineArgs());
                            // Polls up to 30 times at 200 ms, about 6 seconds, for a result whose
                            // version matches the requested one and finished within the last two
                            // minutes; startup continues either way.
                            for (var attempt = 0; attempt < 30; attempt++)
                            {
                                var file = Path.Combine(UpdatePaths.Root, "last-result.json");
                                if (File.Exists(file)
                                    && JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(file), UpdateJson.Options) is var result
                                    && result?.Version == request.NextVersion
                                    && result.FinishedAt > DateTimeOffset.UtcNow.AddMinutes(-2))
                                    break;
                                await Task.Delay(200);
                            }
                        }
                        var resultFile = Path.Combine(UpdatePaths.Root, "last-result.json");
                        if (File.Exists(resultFile))
                        {
                            if (JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(resultFile), UpdateJson.Options) is { } update)
                                updates.ShowResult(update);
                            // Deleting the file after reading means each result is shown only
                            // once.
                            File.Delete(resultFile);
                        }
                    }
                    catch (Exception error)
                    {
                        ErrorLog.Write(error);
                    }
                };
                lifetime.Exit += (_, _) =>
                {
                    _liveTimer.Stop();
                    _tray?.Dispose();
                    var connection = _services.GetRequiredService<IConnectionManager>();
                    // The disconnect runs on the thread pool and is waited on for at most 5
                    // seconds, so exit isn't held up indefinitely; the container is disposed
                    // afterwards either way.
                    Task.Run(() => connection.DisconnectAsync(CancellationToken.None)).Wait(TimeSpan.FromSeconds(5));
                    _services.Dispose();
                };
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
