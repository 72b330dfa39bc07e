/*
 * Provides the low-level HTTP plumbing for the Bedolaga backend and the unauthenticated auth calls
 * that start and maintain a session. BedolagaHttp builds the configured HttpClient and converts
 * responses either into deserialized DTOs or into BedolagaApiException carrying the server's
 * detail text. BedolagaAuthApi uses it to request a deep-link token, and then to poll it until the
 * server completes, expires, denies or rate-limits the login. It also refreshes and revokes
 * refresh tokens and fetches the user for a given access token. The auth calls neither attach a
 * stored token nor retry.
 */
namespace GarroRo.Core.Bedolaga;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// A poll outcome. Auth is set only for Completed, RetryAfter only for RateLimited, and Detail only
/// for Expired and Denied.
/// </summary>
public sealed record DeepLinkPollResult(
    DeepLinkPollStatus Status,
    AuthResponseDto? Auth = null,
    TimeSpan? RetryAfter = null,
    string? Detail = null);

public static class BedolagaHttp
{
    /// <summary>
    /// A supplied handler is used as-is and is disposed together with the returned client.
    /// </summary>
    public static HttpClient CreateClient(BedolagaOptions options, HttpMessageHandler? handler = null)
    {
        // The five-minute connection lifetime makes pooled connections reopen periodically, so DNS
        // changes are picked up.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // never follow a redirect off-tenant with our bearer
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };

        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = options.BaseUrl,
            Timeout = options.RequestTimeout,
            MaxResponseContentBufferSize = options.MaxResponseBytes,
            DefaultRequestHeaders =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                UserAgent = { new ProductInfoHeaderValue("GarroRo", "0.1") },
            },
        };
    }

    /// <summary>
    /// A literal JSON null body deserializes to null and is reported as a JsonException rather than
    /// returned.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw await ToExceptionAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(BedolagaJson.Options, cancellationToken)
               ?? throw new JsonException($"Empty response for {typeof(T).Name}.");
    }

    /// <summary>
    /// This returns the exception rather than throwing it, so callers can inspect it or throw it
    /// themselves.
    /// </summary>
    internal static async Task<BedolagaApiException> ToExceptionAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return new BedolagaApiException(response.StatusCode, BedolagaJson.ReadDetail(body));
    }

    internal static JsonContent Json<T>(T value) => JsonContent.Create(value, options: BedolagaJson.Options);
}

public sealed class BedolagaAuthApi(HttpClient http) : IBedolagaAuthApi
{
    public async Task<DeepLinkTokenDto> RequestDeepLinkAsync(CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync("cabinet/auth/deeplink/request", content: null, cancellationToken);
        return await BedolagaHttp.ReadAsync<DeepLinkTokenDto>(response, cancellationToken);
    }

    /// <summary>
    /// Only OK is parsed as a login. The other expected statuses become result values, and anything
    /// else throws.
    /// </summary>
    public async Task<DeepLinkPollResult> PollDeepLinkAsync(string token, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync(
            "cabinet/auth/deeplink/poll", BedolagaHttp.Json(new { token }), cancellationToken);

        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                var auth = await BedolagaHttp.ReadAsync<AuthResponseDto>(response, cancellationToken);
                return new DeepLinkPollResult(DeepLinkPollStatus.Completed, auth);

            case HttpStatusCode.Accepted:
                return new DeepLinkPollResult(DeepLinkPollStatus.Pending);

            case HttpStatusCode.Gone:
                var expired = await DetailAsync(response, cancellationToken);
                return new DeepLinkPollResult(DeepLinkPollStatus.Expired, Detail: expired);

            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                var denied = await DetailAsync(response, cancellationToken);
                return new DeepLinkPollResult(DeepLinkPollStatus.Denied, Detail: denied);

            case HttpStatusCode.TooManyRequests:
                // The delay comes only from the header's relative delta. A header given as an
                // absolute date falls back to the default.
                return new DeepLinkPollResult(DeepLinkPollStatus.RateLimited, RetryAfter: RetryAfter(response));

            default:
                throw await BedolagaHttp.ToExceptionAsync(response, cancellationToken);
        }
    }

    public async Task<TokenPairDto> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync(
            "cabinet/auth/refresh", BedolagaHttp.Json(new { refreshToken }), cancellationToken);
        return await BedolagaHttp.ReadAsync<TokenPairDto>(response, cancellationToken);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync(
            "cabinet/auth/logout", BedolagaHttp.Json(new { refreshToken }), cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await BedolagaHttp.ToExceptionAsync(response, cancellationToken);
    }

    /// <summary>
    /// The access token is passed in explicitly, so this works before any token has been stored
    /// with the token provider.
    /// </summary>
    public async Task<UserDto> GetMeAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "cabinet/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancellationToken);
        return await BedolagaHttp.ReadAsync<UserDto>(response, cancellationToken);
    }

    private static async Task<string?> DetailAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => BedolagaJson.ReadDetail(await response.Content.ReadAsStringAsync(cancellationToken));

    // Fall back to a full minute rather than spinning hot against the limit.
    private static TimeSpan RetryAfter(HttpResponseMessage response)
        => response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
}
