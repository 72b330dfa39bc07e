// Stand-in host for the outside servers GarroRo talks to, for development and tests only: real
// in-memory state, no canned answers, never shipped. stubs/standins.sh builds it and runs it
// inside the network namespace "garroro" on https://203.0.113.2 with a self-signed certificate
// (passed in as Kestrel settings on the command line). Each group of endpoints lives in its own
// folder and is mapped below:
//   Cabinet/  the Bedolaga cabinet API under /api/cabinet/ (BEDOLAGA_API_BASE_URL=https://<host>/api/)
//             with its Telegram sign-in and billing stand-ins, and the pages a browser opens from it.
//   Feed/     the subscription panel feed under /feed/<token> with share links to the stand-in VPN
//             endpoints it listens on, and the tunnel probe's page /generate_204.
//   Releases/ the release feed under /p/ (feed/latest.json, releases/<v>/...), signed with
//             stubs/update-test-key.pem.
// Test-only endpoints (/test/...) are mapped only when the host's environment has
// GARRORO_STANDIN_TEST_HOOKS=1; the start script never sets it.
using GarroRo.StandIns.Cabinet;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var testHooks = Environment.GetEnvironmentVariable("GARRORO_STANDIN_TEST_HOOKS") == "1";
var cabinet = new CabinetState(TimeProvider.System);

app.MapCabinet("/api", cabinet, testHooks);
// The subscription feed (/feed/{token}, cabinet.Subscription.FeedToken) and the release feed are
// mapped here, each from its own folder.
GarroRo.StandIns.Feed.FeedEndpoints.MapFeed(app, cabinet);
GarroRo.StandIns.Releases.ReleaseEndpoints.MapReleases(app, builder.Configuration, testHooks);

app.Run();
