// Stand-in for the Bedolaga cabinet API (shared/notes/cabinet.md §4): maps every endpoint the
// GarroRo client calls under {basePath}/cabinet/, over the in-memory CabinetState. This file holds
// the mapping, the shared wire helpers and the sign-in endpoints; the account, billing and store
// endpoints are in CabinetAccount.cs, CabinetBilling.cs and CabinetStore.cs.
//
// Telegram sign-in is stood in plainly: the bot's approval of a deep-link token is taken to happen
// as soon as the app has polled for it once, so the first poll answers 202 (pending) and the next
// one signs the user in.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GarroRo.StandIns.Cabinet;

public static partial class CabinetEndpoints
{
    /// <summary>Cabinet fields are snake_case on the wire; Russian text is sent unescaped.</summary>
    internal static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The sign-in answers (tokens and the user) are camelCase, as the client reads them.</summary>
    internal static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Maps the cabinet at {basePath}/cabinet/..., its web pages (the cabinet start page at
    /// {basePath}/, /support and the payment page /pay/{identifier}) and, only when testHooks is
    /// set, the test-only endpoints under /test/.
    /// </summary>
    public static void MapCabinet(this IEndpointRouteBuilder app, string basePath, CabinetState state, bool testHooks)
    {
        var open = app.MapGroup(basePath + "/cabinet");
        var signedIn = app.MapGroup(basePath + "/cabinet")
            .AddEndpointFilter((context, next) => RequireBearer(state, context, next));

        MapAuth(open, signedIn, state);
        MapAccount(signedIn, state);
        MapBilling(signedIn, state);
        MapStore(signedIn, state);
        MapPages(app, basePath, state);
        if (testHooks)
            MapTestHooks(app, state);
    }

    // ------------------------------------------------------------------ sign-in

    private static void MapAuth(RouteGroupBuilder open, RouteGroupBuilder signedIn, CabinetState state)
    {
        open.MapPost("/auth/deeplink/request", () =>
        {
            lock (state.Sync)
            {
                var now = state.Time.GetUtcNow();
                foreach (var stale in state.Logins.Where(l => l.Value.ExpiresAt <= now).Select(l => l.Key).ToList())
                    state.Logins.Remove(stale);

                var token = CabinetState.RandomToken(24);
                state.Logins[token] = new LoginRequest(now.AddSeconds(CabinetState.LoginLifetimeSeconds));
                return Results.Json(new
                {
                    Token = token,
                    BotUsername = CabinetState.BotUsername,
                    ExpiresIn = CabinetState.LoginLifetimeSeconds,
                }, Camel);
            }
        });

        open.MapPost("/auth/deeplink/poll", async (HttpRequest request) =>
        {
            var body = await BodyAsync<PollRequest>(request);
            if (string.IsNullOrEmpty(body?.Token))
                return Invalid("token is required");

            lock (state.Sync)
            {
                if (!state.Logins.TryGetValue(body.Token, out var login))
                    return Error(StatusCodes.Status410Gone, "Ссылка для входа недействительна или уже использована");
                if (state.Time.GetUtcNow() >= login.ExpiresAt)
                {
                    state.Logins.Remove(body.Token);
                    return Error(StatusCodes.Status410Gone, "Срок действия ссылки для входа истёк");
                }
                if (!login.Polled)
                {
                    login.Polled = true;
                    return Results.Json(new { Status = "pending" }, Camel, statusCode: StatusCodes.Status202Accepted);
                }

                state.Logins.Remove(body.Token);
                var session = state.OpenSession();
                return Results.Json(new
                {
                    session.AccessToken,
                    session.RefreshToken,
                    ExpiresIn = CabinetState.AccessLifetimeSeconds,
                    User = UserJson(state),
                }, Camel);
            }
        });

        open.MapPost("/auth/refresh", async (HttpRequest request) =>
        {
            var body = await BodyAsync<RefreshRequest>(request);
            if (string.IsNullOrEmpty(body?.RefreshToken))
                return Invalid("refresh_token is required");

            lock (state.Sync)
            {
                if (state.Sessions.FirstOrDefault(s => s.RefreshToken == body.RefreshToken) is not { } session)
                    return Error(StatusCodes.Status401Unauthorized, "Недействительный токен обновления");

                // Both tokens rotate: the spent refresh token is no longer accepted.
                session.AccessToken = CabinetState.RandomToken(32);
                session.RefreshToken = CabinetState.RandomToken(32);
                session.AccessExpiresAt = state.Time.GetUtcNow().AddSeconds(CabinetState.AccessLifetimeSeconds);
                return Results.Json(new
                {
                    session.AccessToken,
                    session.RefreshToken,
                    ExpiresIn = CabinetState.AccessLifetimeSeconds,
                }, Camel);
            }
        });

        open.MapPost("/auth/logout", async (HttpRequest request) =>
        {
            var body = await BodyAsync<RefreshRequest>(request);
            if (string.IsNullOrEmpty(body?.RefreshToken))
                return Invalid("refresh_token is required");

            lock (state.Sync)
                state.Sessions.RemoveAll(s => s.RefreshToken == body.RefreshToken);
            return Results.Json(new { Success = true }, Snake);
        });

        signedIn.MapGet("/auth/me", () =>
        {
            lock (state.Sync)
                return Results.Json(UserJson(state), Camel);
        });
    }

    private static object UserJson(CabinetState state) => new
    {
        state.User.Id,
        state.User.TelegramId,
        state.User.Username,
        state.User.FirstName,
        state.User.LastName,
        state.User.BalanceKopeks,
        state.User.Language,
    };

    private sealed record PollRequest(string? Token);

    private sealed record RefreshRequest(string? RefreshToken);

    // ------------------------------------------------------------------ wire helpers

    private static async ValueTask<object?> RequireBearer(
        CabinetState state, EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
        bool valid;
        lock (state.Sync)
            valid = token is not null && state.IsAccessValid(token);
        return valid ? await next(context) : Error(StatusCodes.Status401Unauthorized, "Not authenticated");
    }

    /// <summary>An error the way the cabinet sends them: {"detail": text | object}.</summary>
    internal static IResult Error(int statusCode, object detail)
        => Results.Json(new { Detail = detail }, Snake, statusCode: statusCode);

    /// <summary>A request that fails validation: 422 with a list of {"msg"} entries.</summary>
    internal static IResult Invalid(string message)
        => Error(StatusCodes.Status422UnprocessableEntity, new[] { new { Msg = message } });

    internal static IResult Json(object value) => Results.Json(value, Snake);

    /// <summary>The JSON body read with the wire's snake_case names; null when it is absent or not JSON.</summary>
    internal static async Task<T?> BodyAsync<T>(HttpRequest request) where T : class
    {
        try { return await request.ReadFromJsonAsync<T>(Snake); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The scheme and host the client reached this host by, for addresses handed back to it.</summary>
    internal static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    internal static string Rubles(long kopeks) => (kopeks / 100m).ToString("0.##", CultureInfo.InvariantCulture) + " ₽";
}
