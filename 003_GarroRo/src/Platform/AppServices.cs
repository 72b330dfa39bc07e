/*
 * Builds the app's dependency-injection container: UI services tied to the given TopLevel, app
 * metadata taken from assembly attributes and deployment.json, the update pipeline, the view
 * models, and the account and connection services. RegisterCabinet chooses between offline stubs
 * and the Bedolaga-backed stack, depending on whether deployment options resolve. Every
 * registration is a singleton, so each provider returned by Build holds one instance per service
 * for its lifetime. The real stack shares one data directory under local application data, one
 * settings store and one engine runtime object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Connection;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using GarroRo.Core.Subscriptions;
using GarroRo.Core.Updates;
using GarroRo.Engine;

namespace GarroRo.Platform;

/// <summary>Wires platform implementations. Swapping a stub for a real service is one line here.</summary>
public static class AppServices
{
    /// <summary>
    /// Passed to AppInfo as the demo flag. As a const, it is fixed at compile time.
    /// </summary>
    public const bool IsDemo = false;

    /// <summary>
    /// Returns a new provider on every call, so singletons are per provider rather than per
    /// process. The caller owns disposing the returned ServiceProvider.
    /// </summary>
    public static ServiceProvider Build(TopLevel topLevel)
    {
        var services = new ServiceCollection();

        // UI: a TopLevel per host, so each window registers its own clipboard/launcher.
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        // Built eagerly with `new` because the container cannot supply the topLevel argument to a
        // constructor.
        services.AddSingleton<IClipboardService>(new AvaloniaClipboardService(topLevel));
        services.AddSingleton<IExternalLauncher>(new AvaloniaLauncher(topLevel));

        // Registered so that the factories below can resolve TimeProvider instead of hard-coding
        // the system clock.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<INavigationService, NavigationService>();
        // This container-built client is a separate instance from the PrivilegedServiceClient that
        // RegisterCabinet constructs for the engine runtime and kill switch.
        services.AddSingleton<IPrivilegedService, PrivilegedServiceClient>();
        services.AddSingleton<IServiceInstaller, ServiceInstaller>();
        RegisterCabinet(services);

        Assembly assembly = typeof(AppServices).Assembly;
        Version version = assembly.GetName().Version ?? new Version(0, 0, 0);
        string copyright = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)
            .OfType<AssemblyCopyrightAttribute>()
            .FirstOrDefault()?.Copyright ?? string.Empty;
        // The source-code address may be null, in which case AppInfo carries no link.
        services.AddSingleton(new AppInfo(version.ToString(3), IsDemo, copyright, ReadSourceCodeUrl()));
        services.AddSingleton<IAboutDocuments>(
            new FileAboutDocuments(Path.Combine(AppContext.BaseDirectory, "licenses")));

        // Loaded once so that the registered trust and the transport inside AppUpdateService share
        // the same instance.
        UpdateTrust updateTrust = UpdateTrust.LoadEmbedded();
        services.AddSingleton(updateTrust);
        services.AddSingleton<IUpdateInstaller, WindowsUpdateInstaller>();
        // The factory captures version and updateTrust from this method and resolves the installer
        // from the container, so it uses the registered WindowsUpdateInstaller singleton.
        services.AddSingleton<IAppUpdateService>(sp => new AppUpdateService(
            updateTrust,
            new UpdateTransport(UpdateTransport.CreateClient(), updateTrust),
            sp.GetRequiredService<IUpdateInstaller>(),
            version.ToString(3),
            UpdatePaths.Root,
            TimeProvider.System));
        services.AddSingleton<UpdatesViewModel>();
        // Singletons so navigation restores state instead of refetching, and so
        // a fetch survives switching screens.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<DevicesViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<BalanceViewModel>();
        services.AddSingleton<SubscriptionPageViewModel>();
        services.AddSingleton<StoreViewModel>();

        services.AddSingleton<ShellViewModel>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The HTTPS address of the published source, read from deployment.json.
    /// Unavailable when the file or the entry is missing.
    /// </summary>
    private static Uri? ReadSourceCodeUrl()
    {
        // This is the same file RegisterCabinet passes to BedolagaOptions.
        var path = Path.Combine(AppContext.BaseDirectory, "deployment.json");
        try
        {
            // A missing file yields null without throwing.
            if (!File.Exists(path)) return null;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // A missing key, or a value that is not a JSON string, such as a number, yields null.
            if (!document.RootElement.TryGetProperty("sourceCodeUrl", out JsonElement element)
                || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return Uri.TryCreate(element.GetString(), UriKind.Absolute, out Uri? uri)
                && uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Read, permission and parse failures all collapse to null. Other exception types
            // still propagate.
            return null;
        }
    }

    /// <summary>
    /// Without deployment configuration the app runs offline with
    /// stub services and an empty server catalogue. The base address comes from the
    /// env var `BEDOLAGA_API_BASE_URL` and `deployment.json`.
    /// </summary>
    private static void RegisterCabinet(ServiceCollection services)
    {
        // The out value is discarded, so only null versus non-null options matters here.
        BedolagaOptions? options = BedolagaOptions.FromDeployment(
            Environment.GetEnvironmentVariable(BedolagaOptions.BaseUrlVariable),
            Path.Combine(AppContext.BaseDirectory, "deployment.json"),
            out _);

        // The stubs cover every interface the real branch registers, because the view models
        // resolve them either way. A service added below needs a stub here too, or startup fails
        // offline.
        if (options is null)
        {
            services.AddSingleton<ISessionService, UnconfiguredSessionService>();
            services.AddSingleton<ISubscriptionService, UnconfiguredSubscriptionService>();
            services.AddSingleton<IServerCatalog, EmptyServerCatalog>();
            services.AddSingleton<IDeviceService, UnavailableDeviceService>();
            services.AddSingleton<IConnectionManager, UnavailableConnectionManager>();
            services.AddSingleton<ILatencyProbe, NoLatencyProbe>();
            services.AddSingleton<IServerSelectionService, UnavailableServerSelectionService>();
            services.AddSingleton<IRoutingService, UnavailableRoutingService>();
            // Offline, settings live only in memory and are lost when the process exits.
            services.AddSingleton<ISettingsStore, InMemorySettingsStore>();
            services.AddSingleton<IKillSwitchControl, NoKillSwitch>();
            services.AddSingleton<IConnectionModes, FixedProxyMode>();
            services.AddSingleton<IBalanceService, UnavailableBalanceService>();
            services.AddSingleton<IRenewalService, UnavailableRenewalService>();
            services.AddSingleton<ISupportService, NoSupportService>();
            services.AddSingleton<IStoreService, UnavailableStoreService>();
            // Returning here keeps the real registrations below from overriding the stubs.
            return;
        }

        // DoNotVerify returns the path even when the folder does not exist yet. This directory
        // holds secrets, settings.json, the device identity and the engine runtime data.
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "GarroRo");
        var secrets = new DpapiSecretStore(Path.Combine(dataDirectory, "secrets"));

        services.AddSingleton(options);
        services.AddSingleton<ISecretStore>(secrets);

        // A single HttpClient is shared by the auth API and the cabinet API, because both resolve
        // HttpClient from the container.
        services.AddSingleton(_ => BedolagaHttp.CreateClient(options));
        services.AddSingleton<IBedolagaAuthApi>(sp => new BedolagaAuthApi(sp.GetRequiredService<HttpClient>()));
        // SessionService is registered once as a concrete type and the two interfaces forward to
        // it. Registering each interface with its own implementation type would create two
        // sessions with separate tokens.
        services.AddSingleton<SessionService>();
        services.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<SessionService>());
        // Same forwarding pattern: the cabinet and store interfaces resolve to this one
        // BedolagaCabinetApi instance.
        services.AddSingleton<BedolagaCabinetApi>(sp => new BedolagaCabinetApi(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<IAccessTokenProvider>(),
            options,
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IBedolagaCabinetApi>(sp => sp.GetRequiredService<BedolagaCabinetApi>());
        services.AddSingleton<IBedolagaStoreApi>(sp => sp.GetRequiredService<BedolagaCabinetApi>());
        services.AddSingleton<IStoreService, BedolagaStoreService>();
        services.AddSingleton<ISubscriptionService, BedolagaSubscriptionService>();
        services.AddSingleton<IBalanceService, BedolagaBalanceService>();
        services.AddSingleton<IRenewalService, BedolagaRenewalService>();
        services.AddSingleton<ISupportService, BedolagaSupportService>();

        // Loaded eagerly at build time. The same identity feeds the subscription feed options and,
        // through Hwid, the device service, so both report one device.
        DeviceIdentity device = WindowsDeviceIdentity.Load(dataDirectory);
        var feedOptions = new SubscriptionFeedOptions { Device = device };
        services.AddSingleton<ISubscriptionFeed>(sp => new SubscriptionFeedClient(
            SubscriptionFeedClient.CreateClient(feedOptions),
            feedOptions,
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ISubscriptionParser, ServiceLibSubscriptionParser>();
        services.AddSingleton<SubscriptionServerCatalog>();
        services.AddSingleton<IServerCatalog>(sp => sp.GetRequiredService<SubscriptionServerCatalog>());
        services.AddSingleton<IDeviceService>(sp => new BedolagaDeviceService(
            sp.GetRequiredService<IBedolagaCabinetApi>(), device.Hwid));

        var settingsStore = new JsonSettingsStore(Path.Combine(dataDirectory, "settings.json"));
        services.AddSingleton<ISettingsStore>(settingsStore);
        // One client instance is shared by the engine runtime and the kill switch.
        var service = new PrivilegedServiceClient("GarroRo.Service.v1");
        // Registered both as its concrete type and as IEngineRuntime, pointing at this same
        // object.
        var runtime = new ServiceLibEngineRuntime(dataDirectory, service, 20808);
        services.AddSingleton(runtime);
        services.AddSingleton<IEngineRuntime>(runtime);
        // Maps a server id to its engine profile, or to null when the catalog has no entry. The
        // connection manager and latency probe both resolve this one delegate.
        services.AddSingleton<Func<string, object?>>(sp =>
        {
            SubscriptionServerCatalog catalog = sp.GetRequiredService<SubscriptionServerCatalog>();
            // The catalog is resolved once, when the delegate is first built, and every later
            // lookup reuses it.
            return id => catalog.TryGetEngineProfile(id, out object? profile) ? profile : null;
        });
        // Shares the privileged client and the settings store with the runtime and connection
        // modes. It receives the current executable path.
        services.AddSingleton<IKillSwitchControl>(new ServiceKillSwitch(
            service, settingsStore, Environment.ProcessPath));
        // Registered as a concrete type first so that IConnectionManager can forward to the same
        // instance.
        services.AddSingleton(sp =>
        {
            return new EngineConnectionManager(
                runtime,
                sp.GetRequiredService<Func<string, object?>>(),
                probe: new HttpTunnelProbe(null, 2),
                time: sp.GetRequiredService<TimeProvider>(),
                killSwitch: sp.GetRequiredService<IKillSwitchControl>());
        });
        services.AddSingleton<IConnectionManager>(sp => sp.GetRequiredService<EngineConnectionManager>());

        // Uses the same runtime, connection manager and settings store as the rest of the stack,
        // so a mode change is seen by all of them.
        services.AddSingleton<IConnectionModes>(sp => new ServiceLibConnectionModes(
            runtime,
            sp.GetRequiredService<IConnectionManager>(),
            settingsStore));

        // The cache wraps the ServiceLib probe and uses the shared TimeProvider.
        services.AddSingleton<ILatencyProbe>(sp => new CachedLatencyProbe(
            new ServiceLibLatencyProbe(runtime, sp.GetRequiredService<Func<string, object?>>(), settingsStore),
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IServerSelectionService, AutoServerSelection>();

        // The ISettingsStore resolved here is the same settingsStore instance registered above.
        services.AddSingleton<IRoutingService>(sp => new ServiceLibRoutingService(
            runtime,
            sp.GetRequiredService<IConnectionManager>(),
            sp.GetRequiredService<ISettingsStore>()));
    }
}
