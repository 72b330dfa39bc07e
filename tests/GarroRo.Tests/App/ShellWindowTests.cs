/*
 * Runs the app's main window headless, built through AppServices as the app builds it, and checks
 * that with no account it opens in sign-in mode. It then navigates to every navigation item, adds
 * a placeholder page, and renders each page alone in its own window to check that the app's
 * templates pick the expected view. A log sink collects binding warnings across all of it, and the
 * test fails if any were logged. HeadlessApp is the entry point the assembly attribute hands to
 * the Avalonia xUnit runner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.VisualTree;
using GarroRo.Core.ViewModels;
using GarroRo.Platform;
using GarroRo.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GarroRo.Tests.App.HeadlessApp))]

namespace GarroRo.Tests.App;

public static class HeadlessApp
{
    /// <summary>
    /// Skia with headless drawing turned off renders real frames, which CaptureRenderedFrame needs
    /// to return one.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GarroRo.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class ShellWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowShowsTheShellAndEveryPageRendersThroughTheAppTemplates()
    {
        var bindingProblems = new BindingProblems();
        // The sink goes in before the window and services are built, so binding warnings from
        // construction are caught as well as those from rendering.
        Logger.Sink = bindingProblems;

        // Built as App.OnFrameworkInitializationCompleted builds it; offline, so the sign-in shell.
        var window = new MainWindow();
        using var services = AppServices.Build(window);
        var shell = services.GetRequiredService<ShellViewModel>();
        window.DataContext = shell;
        window.Show();
        await shell.StartAsync();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(shell.IsSignInMode);
        Assert.Single(window.GetVisualDescendants().OfType<SignInView>());

        // Select is lazy, so the navigation runs only when ToList enumerates it, one item at a
        // time in order, reading CurrentPage right after each navigation.
        var pages = shell.NavItems.Select(item =>
        {
            shell.NavigateCommand.Execute(item);
            return (object)shell.CurrentPage;
        }).Append(new PlaceholderPageViewModel(default, "Title", "Stage")).ToList();
        // The sets must match exactly: a page type missing from ViewFor fails, and so does a
        // ViewFor entry that no page reaches.
        Assert.Equal(ViewFor.Keys.ToHashSet(), pages.Select(p => p.GetType()).ToHashSet());
        foreach (var page in pages)
        {
            var host = new Window { Content = page, Width = 1100, Height = 800 };
            host.Show();
            Assert.NotNull(host.CaptureRenderedFrame());
            // The page must end up in exactly one UserControl whose DataContext is that page.
            var view = Assert.Single(host.GetVisualDescendants().OfType<UserControl>(), v => v.DataContext == page);
            Assert.IsType(ViewFor[page.GetType()], view);
            host.Close();
        }
        Assert.Empty(bindingProblems.Messages);
    }

    private static readonly Dictionary<Type, Type> ViewFor = new()
    {
        [typeof(DashboardViewModel)] = typeof(DashboardView),
        [typeof(ServersPageViewModel)] = typeof(ServersView),
        [typeof(SubscriptionPageViewModel)] = typeof(SubscriptionView),
        [typeof(StoreViewModel)] = typeof(StoreView),
        [typeof(BalanceViewModel)] = typeof(BalanceView),
        [typeof(DevicesViewModel)] = typeof(DevicesView),
        [typeof(SettingsViewModel)] = typeof(SettingsView),
        [typeof(PlaceholderPageViewModel)] = typeof(PlaceholderPageView),
    };

    private sealed class BindingProblems : ILogSink
    {
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Only Binding-area messages at Warning level or above reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Messages.Add(messageTemplate);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
            => Messages.Add(string.Format(messageTemplate.Replace("{", "{{").Replace("}", "}}"), propertyValues) + " " + string.Join(", ", propertyValues));
    }
}
