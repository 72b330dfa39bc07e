/*
 * Shows a small fixed-size dark window that runs one update transaction and reports its progress
 * and outcome. When the window opens, it builds a WindowsUpdateExecution from the request path
 * that Program stored, wraps it in an UpdateTransaction, and awaits the transaction on a worker
 * thread. The transaction's phase callback posts status text back to the UI thread. The outcome is
 * saved and shown as a final message, and any exception writes a failed result and a log entry
 * instead. The shared done flag keeps the window from closing until one of these endings has run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using GarroRo.Core.Localization;
using GarroRo.Core.Updates;

namespace GarroRo.Updater;

public sealed class UpdaterApp : Application
{
    /// <summary>
    /// Set by Program.Main before the app starts and read only when the window opens.
    /// </summary>
    internal static string RequestPath = "";

    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var status = new TextBlock { Text = Strings.UpdateVerifying, FontSize = 16, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            var bar = new ProgressBar { IsIndeterminate = true, Height = 6, Foreground = Avalonia.Media.Brush.Parse("#8B5CFF") };
            var close = new Button { Content = Strings.UpdaterClose, IsVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            // Closing is cancelled while this is false, so the window cannot be dismissed
            // mid-update; both the success path and the failure path set it.
            var done = false;
            var window = new Window
            {
                Title = "GarroRo",
                Width = 520, Height = 290, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Avalonia.Media.Brush.Parse("#090B14"),
                Content = new StackPanel { Margin = new Avalonia.Thickness(32), Spacing = 24, Children =
                {
                    new TextBlock { Text = Strings.UpdaterHeading, FontSize = 24, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    status, bar, close
                } }
            };
            close.Click += (_, _) => window.Close();
            window.Closing += (_, e) => { if (!done) e.Cancel = true; };
            lifetime.MainWindow = window;
            window.Opened += async (_, _) =>
            {
                try
                {
                    using var execution = new WindowsUpdateExecution(RequestPath);
                    // The transaction runs on a worker thread, so status changes are posted to the
                    // dispatcher; any phase string not listed falls back to the verifying text.
                    var transaction = new UpdateTransaction(execution, phase => Avalonia.Threading.Dispatcher.UIThread.Post(() => status.Text = phase switch
                    {
                        "installing" => Strings.UpdaterInstall,
                        "restarting" => Strings.UpdaterRestart,
                        "rolling-back" => Strings.UpdaterRollback,
                        _ => Strings.UpdateVerifying
                    }));
                    // The await resumes on the UI thread, so the controls below are updated
                    // directly.
                    var outcome = await Task.Run(() => transaction.RunAsync(CancellationToken.None));
                    execution.SaveResult(outcome);
                    // Any outcome other than succeeded or rolled-back is shown as the reboot
                    // message.
                    status.Text = outcome switch { "succeeded" => Strings.UpdaterComplete, "rolled-back" => Strings.UpdaterRestored, _ => Strings.UpdaterReboot };
                    done = true; bar.IsVisible = false; close.IsVisible = true;
                    // Only success closes the window by itself, after a one-second pause; other
                    // outcomes wait for the Close button.
                    if (outcome == "succeeded") { await Task.Delay(1000); window.Close(); }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The request version is not known here, so an empty version is recorded
                        // along with the exception's type name.
                        UpdateJson.WriteAtomic(Path.Combine(UpdatePaths.Root, "last-result.json"),
                            new UpdateResult("", "failed", DateTimeOffset.UtcNow, ex.GetType().Name));
                        File.AppendAllText(Path.Combine(UpdatePaths.Root, "updater.log"),
                            $"{DateTimeOffset.UtcNow:O} {ex}{Environment.NewLine}");
                    }
                    catch (Exception diagnostic) when (diagnostic is IOException or UnauthorizedAccessException)
                    {
                        // Diagnostics are best-effort and must never hide the update result.
                    }
                    // This still runs when writing diagnostics fails with an IO or access error.
                    status.Text = Strings.UpdaterFailed; done = true; bar.IsVisible = false; close.IsVisible = true;
                }
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
