using System.Diagnostics;
using System.Net;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using GarroRo.StandIns.Cabinet;
using GarroRo.Tests.Connection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace GarroRo.Tests.Account;

/// <summary>
/// The stand-in cabinet (stubs/StandInHost) served in-process on a fake clock, and the account
/// services joined as AppServices.RegisterCabinet joins them, with the TestServer handler in place
/// of BedolagaHttp's socket handler. Every request passes through <see cref="Before"/> and
/// <see cref="After"/>, so a test can answer in the server's place or lose its answer.
/// </summary>
public sealed class StandInCabinet : IAsyncDisposable
{
    /// <summary>The seeded device the test computer claims to be.</summary>
    public const string ThisHwid = "5e0d7c44b1a24f39d0e2";

    private readonly WebApplication _host;
    private readonly string _data = Directory.CreateTempSubdirectory("garroro-account-").FullName;
    private readonly List<ServiceProvider> _apps = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero));
    public CabinetState State { get; }
    public BedolagaOptions Options { get; }
    public ServiceProvider App { get; }

    public Func<HttpRequestMessage, HttpResponseMessage?>? Before { get; set; }
    public Func<HttpRequestMessage, HttpResponseMessage, HttpResponseMessage?>? After { get; set; }

    /// <summary>Every request as "METHOD /path" with the wall-clock time it was sent.</summary>
    public List<(string Call, TimeSpan At)> Calls { get; } = [];

    public List<Uri> Opened => _launcher.Opened;

    private readonly RecordingLauncher _launcher = new();

    private StandInCabinet()
    {
        State = new CabinetState(Time);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        _host = builder.Build();
        _host.MapCabinet("/api", State, testHooks: true);
        BedolagaOptions.TryCreate("https://localhost/api", null, out var options, out _);
        Options = options!;
        App = Start();
    }

    public static async Task<StandInCabinet> StartAsync(bool signedIn = true)
    {
        var cabinet = new StandInCabinet();
        await cabinet._host.StartAsync();
        if (signedIn)
        {
            // A session the cabinet opened earlier, its refresh token saved as a sign-in leaves it.
            string refresh;
            lock (cabinet.State.Sync)
                refresh = cabinet.State.OpenSession().RefreshToken;
            await cabinet.App.GetRequiredService<ISecretStore>().SaveAsync(SessionService.RefreshTokenKey, refresh, default);
        }
        return cabinet;
    }

    /// <summary>The account part of AppServices.RegisterCabinet, over the same data folder each time.</summary>
    public ServiceProvider Start()
    {
        var services = new ServiceCollection();
        services.AddSingleton<TimeProvider>(Time);
        services.AddSingleton(Options);
#pragma warning disable CA1416 // off Windows through stubs/ProtectedData.cs, as in the app
        services.AddSingleton<ISecretStore>(new DpapiSecretStore(Path.Combine(_data, "secrets")));
#pragma warning restore CA1416
        services.AddSingleton(_ => BedolagaHttp.CreateClient(Options, new Wire(this, _host.GetTestServer().CreateHandler())));
        services.AddSingleton<IBedolagaAuthApi>(sp => new BedolagaAuthApi(sp.GetRequiredService<HttpClient>()));
        services.AddSingleton<SessionService>();
        services.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<SessionService>());
        services.AddSingleton<BedolagaCabinetApi>(sp => new BedolagaCabinetApi(
            sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<IAccessTokenProvider>(), Options, Time));
        services.AddSingleton<IBedolagaCabinetApi>(sp => sp.GetRequiredService<BedolagaCabinetApi>());
        services.AddSingleton<IBedolagaStoreApi>(sp => sp.GetRequiredService<BedolagaCabinetApi>());
        services.AddSingleton<IStoreService, BedolagaStoreService>();
        services.AddSingleton<ISubscriptionService, BedolagaSubscriptionService>();
        services.AddSingleton<IBalanceService, BedolagaBalanceService>();
        services.AddSingleton<IRenewalService, BedolagaRenewalService>();
        services.AddSingleton<ISupportService, BedolagaSupportService>();
        services.AddSingleton<IDeviceService>(sp => new BedolagaDeviceService(sp.GetRequiredService<IBedolagaCabinetApi>(), ThisHwid));

        // The pages' own surroundings: a browser that records what it was asked to open, a UI
        // thread that runs posted work at once, and no tunnel.
        var desktop = new NoDesktop();
        services.AddSingleton<IExternalLauncher>(_launcher);
        services.AddSingleton<IUiDispatcher>(desktop);
        services.AddSingleton<IClipboardService>(desktop);
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IConnectionManager, UnavailableConnectionManager>();
        services.AddSingleton<IServerCatalog, EmptyServerCatalog>();
        services.AddSingleton<ILatencyProbe, NoLatencyProbe>();
        services.AddSingleton<IServerSelectionService, UnavailableServerSelectionService>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<BalanceViewModel>();
        services.AddSingleton<SubscriptionPageViewModel>();
        services.AddSingleton<StoreViewModel>();
        var app = services.BuildServiceProvider();
        _apps.Add(app);
        return app;
    }

    /// <summary>The running test's token, for the calls a test makes itself.</summary>
    public static CancellationToken Ct => TestContext.Current.CancellationToken;

    public T Get<T>() where T : notnull => App.GetRequiredService<T>();

    public int Count(string call)
    {
        lock (Calls)
            return Calls.Count(c => c.Call == call);
    }

    /// <summary>Tops the balance up the way a user does, and pays the invoice through the test-only hook.</summary>
    public async Task FundAsync(long kopeks)
    {
        var balance = Get<IBalanceService>();
        var card = (await balance.GetPaymentMethodsAsync(default))[0];
        var invoice = await balance.CreateTopUpAsync(card, null, kopeks, default);
        await MarkPaidAsync(long.Parse(invoice.PaymentId));
    }

    public async Task MarkPaidAsync(long paymentId)
    {
        using var http = _host.GetTestServer().CreateClient();
        (await http.PostAsync($"/test/payments/{paymentId}/paid", null)).EnsureSuccessStatusCode();
    }

    public async Task<HttpStatusCode> BrowseAsync(Uri page)
    {
        using var http = _host.GetTestServer().CreateClient();
        return (await http.GetAsync(page.PathAndQuery)).StatusCode;
    }

    public static HttpResponseMessage Answer(HttpStatusCode status, string detail = "\"stand-in fault\"")
        => new(status) { Content = new StringContent($"{{\"detail\":{detail}}}", System.Text.Encoding.UTF8, "application/json") };

    /// <summary>Waits for state the app reaches in the background (the sign-in poll).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var stop = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stop.Elapsed < TimeSpan.FromSeconds(seconds), "timed out waiting");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var app in _apps)
            await app.DisposeAsync();
        await _host.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    private sealed class Wire(StandInCabinet cabinet, HttpMessageHandler server) : DelegatingHandler(server)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (cabinet.Calls)
                cabinet.Calls.Add(($"{request.Method} {request.RequestUri!.AbsolutePath}", cabinet._clock.Elapsed));
            if (cabinet.Before?.Invoke(request) is { } early)
                return early;
            var response = await base.SendAsync(request, cancellationToken);
            return cabinet.After?.Invoke(request, response) ?? response;
        }
    }
}
