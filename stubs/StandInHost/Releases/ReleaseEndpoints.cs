// Serves the stand-in release feed (ReleaseFeed.cs) under the path of its base address:
//   GET {path}/feed/latest.json                  the newer release, expiring 30 days after start
//   GET {path}/releases/{version}/manifest.json  either release without expiry (its recovery manifest)
//   GET {path}/releases/{version}/setup.exe      its package
//   GET {path}/releases/{version}/notes          its release-notes page
// and, only when testHooks is set, POST /test/releases/tamper/{part} (part: manifest or package).
// Program.cs maps it from the settings stubs/standins.sh passes: Releases:BaseUrl
// (https://203.0.113.2/p, so the feed is the feedUrl of stubs/update-test-trust.json),
// Releases:AppVersion (the app's version) and Releases:KeyFile (stubs/update-test-key.pem).
// Without them nothing is mapped, and the app's check fails.
using GarroRo.StandIns.Cabinet;

namespace GarroRo.StandIns.Releases;

public static class ReleaseEndpoints
{
    public static void MapReleases(this IEndpointRouteBuilder app, IConfiguration settings, bool testHooks)
    {
        if (settings["Releases:BaseUrl"] is not { } baseUrl
            || settings["Releases:AppVersion"] is not { } appVersion
            || settings["Releases:KeyFile"] is not { } keyFile)
            return;
        app.MapReleases(ReleaseFeed.FromKeyFile(keyFile, appVersion, baseUrl, TimeProvider.System), testHooks);
    }

    public static void MapReleases(this IEndpointRouteBuilder app, ReleaseFeed feed, bool testHooks)
    {
        var path = new Uri(feed.BaseUrl).AbsolutePath.TrimEnd('/');
        app.MapGet(path + "/feed/latest.json", () => Results.Bytes(feed.Latest, "application/json"));
        app.MapGet(path + "/releases/{version}/manifest.json", (string version)
            => feed.Manifest(version) is { } manifest ? Results.Bytes(manifest, "application/json") : Results.NotFound());
        app.MapGet(path + "/releases/{version}/setup.exe", (string version)
            => feed.Package(version) is { } package ? Results.Bytes(package, "application/octet-stream") : Results.NotFound());
        app.MapGet(path + "/releases/{version}/notes", (string version) => feed.Manifest(version) is null
            ? Results.NotFound()
            : CabinetEndpoints.Page($"GarroRo {version}",
                "Выпуск стенда обновлений: установщик из сгенерированных байтов, манифест подписан тестовым ключом."));
        if (testHooks)
            app.MapPost("/test/releases/tamper/{part}", (string part)
                => feed.Tamper(part) ? Results.NoContent() : Results.NotFound());
    }
}
