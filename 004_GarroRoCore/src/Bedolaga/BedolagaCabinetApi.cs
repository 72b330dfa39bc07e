/*
 * Wraps the cabinet and store HTTP endpoints for a signed-in user: every call fetches a bearer
 * token from the token provider and sends it on a freshly built request. GET endpoints go through
 * GetAsync, which retries once on a 401 and also retries timeouts, network errors and transient
 * API errors with exponential backoff. Every POST or DELETE goes through SendOnceAsync instead,
 * which repeats a request only after a 401. Non-success responses are turned into
 * BedolagaApiException by the shared BedolagaHttp helpers, which also parse JSON bodies.
 */
namespace GarroRo.Core.Bedolaga;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

/// <summary>
/// Attaches the bearer token, and on a single 401 asks the token provider to
/// refresh and retries exactly once. Reads are also retried on transient
/// failures; other errors surface as <see cref="BedolagaApiException"/>.
/// </summary>
public sealed class BedolagaCabinetApi(
    HttpClient http,
    IAccessTokenProvider tokens,
    BedolagaOptions options,
    TimeProvider time) : IBedolagaCabinetApi, IBedolagaStoreApi
{
    public Task<UserDto> GetMeAsync(CancellationToken cancellationToken)
        => GetAsync<UserDto>("cabinet/auth/me", cancellationToken);

    public Task<SubscriptionStatusDto> GetSubscriptionAsync(CancellationToken cancellationToken)
        => GetAsync<SubscriptionStatusDto>("cabinet/subscription", cancellationToken);

    public Task<ConnectionLinkDto> GetConnectionLinkAsync(CancellationToken cancellationToken)
        => GetAsync<ConnectionLinkDto>("cabinet/subscription/connection-link", cancellationToken);

    public Task<DevicesDto> GetDevicesAsync(CancellationToken cancellationToken)
        => GetAsync<DevicesDto>("cabinet/subscription/devices", cancellationToken);

    public Task<BalanceDto> GetBalanceAsync(CancellationToken cancellationToken)
        => GetAsync<BalanceDto>("cabinet/balance", cancellationToken);

    /// <summary>
    /// Only the first page is ever requested; perPage is passed through to the query string
    /// unchecked.
    /// </summary>
    public Task<TransactionListDto> GetTransactionsAsync(int perPage, CancellationToken cancellationToken)
        => GetAsync<TransactionListDto>($"cabinet/balance/transactions?page=1&per_page={perPage}", cancellationToken);

    /// <summary>
    /// The await is what lets a List result be returned as IReadOnlyList, since Task of List does
    /// not convert to Task of IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken)
        => await GetAsync<List<PaymentMethodDto>>("cabinet/balance/payment-methods", cancellationToken);

    /// <summary>
    /// Amounts travel in kopeks as a long, and method and option may be null. Their JSON names come
    /// from BedolagaJson.Options.
    /// </summary>
    public async Task<TopUpResultDto> CreateTopUpAsync(
        long amountKopeks, string? method, string? option, CancellationToken cancellationToken)
    {
        // The lambda builds a new request for each attempt because an HttpRequestMessage cannot be
        // sent twice by HttpClient.
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "cabinet/balance/topup")
            {
                Content = BedolagaHttp.Json(new { amountKopeks, method, option }),
            }, cancellationToken);
        return await BedolagaHttp.ReadAsync<TopUpResultDto>(response, cancellationToken);
    }

    public Task<PendingPaymentListDto> GetPendingPaymentsAsync(CancellationToken cancellationToken)
        => GetAsync<PendingPaymentListDto>("cabinet/balance/pending-payments", cancellationToken);

    /// <summary>
    /// The method name is URL-escaped because it becomes a path segment.
    /// </summary>
    public async Task<PaymentCheckDto> CheckPaymentAsync(string method, long paymentId, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"cabinet/balance/pending-payments/{Uri.EscapeDataString(method)}/{paymentId}/check"),
            cancellationToken);
        return await BedolagaHttp.ReadAsync<PaymentCheckDto>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<RenewalOptionDto>> GetRenewalOptionsAsync(CancellationToken cancellationToken)
        => await GetAsync<List<RenewalOptionDto>>("cabinet/subscription/renewal-options", cancellationToken);

    public async Task<RenewResultDto> RenewAsync(int periodDays, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "cabinet/subscription/renew")
            {
                Content = BedolagaHttp.Json(new { periodDays }),
            }, cancellationToken);
        return await BedolagaHttp.ReadAsync<RenewResultDto>(response, cancellationToken);
    }

    public Task<SupportConfigDto> GetSupportConfigAsync(CancellationToken cancellationToken)
        => GetAsync<SupportConfigDto>("cabinet/info/support-config", cancellationToken);

    public Task<DevicePriceDto> GetDevicePriceAsync(int devices, CancellationToken cancellationToken)
        => GetAsync<DevicePriceDto>($"cabinet/subscription/devices/price?devices={devices}", cancellationToken);

    /// <summary>
    /// There is no response body to read, so success is checked directly. A second 401 surfaces
    /// here as an exception.
    /// </summary>
    public async Task DeleteDeviceAsync(string hwid, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, "cabinet/subscription/devices/" + Uri.EscapeDataString(hwid)),
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await BedolagaHttp.ToExceptionAsync(response, cancellationToken);
    }

    public async Task<DevicePurchaseResultDto> PurchaseDevicesAsync(int devices, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "cabinet/subscription/devices/purchase")
            {
                Content = BedolagaHttp.Json(new { devices }),
            }, cancellationToken);
        return await BedolagaHttp.ReadAsync<DevicePurchaseResultDto>(response, cancellationToken);
    }

    /// <summary>
    /// Send once, retrying a single time with a refreshed token on 401. Unlike
    /// <see cref="GetAsync{T}"/> this never retries transient failures —
    /// these are mutations, and a second POST could double-charge the
    /// balance. The caller owns and disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendOnceAsync(
        Func<HttpRequestMessage> create, CancellationToken cancellationToken)
    {
        // The flag serves twice: it asks the provider for a forced refresh on the second pass and
        // stops a third attempt. A second 401 is returned to the caller, whose ReadAsync or status
        // check turns it into an exception.
        var refreshed = false;
        while (true)
        {
            // A null token means no session at all, reported as a 401 without touching the
            // network.
            var token = await tokens.GetAccessTokenAsync(refreshed, cancellationToken)
                        ?? throw new BedolagaApiException(HttpStatusCode.Unauthorized, "Not signed in");
            using var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await http.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
            {
                // The 401 response is disposed here because only the final response is handed to
                // the caller.
                response.Dispose();
                refreshed = true;
                continue;
            }
            return response;
        }
    }

    /// <summary>
    /// With MaxAttempts of 3, a sequence of timeout, 401, success runs attempt 1 (fails, waits),
    /// attempt 2 (401, decremented to 1 and reincremented to 2), and a second attempt 2 that
    /// succeeds.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        // Retry a 401 exactly once, with a refreshed token.
        var refreshed = false;
        for (var attempt = 1; ; attempt++)
        {
            // This always asks without forcing a refresh. After a 401 the loop relies on the
            // forced refresh below having replaced the token the provider hands out.
            var token = await tokens.GetAccessTokenAsync(false, cancellationToken)
                        ?? throw new BedolagaApiException(HttpStatusCode.Unauthorized, "Not signed in");

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await http.SendAsync(request, cancellationToken);

                if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
                {
                    refreshed = true;
                    // The response is disposed at the end of this block, but its body is still
                    // read here to build the exception when refresh yields no token.
                    if (await tokens.GetAccessTokenAsync(forceRefresh: true, cancellationToken) is null)
                        throw await BedolagaHttp.ToExceptionAsync(response, cancellationToken);
                    attempt--; // the refreshed attempt does not consume an attempt slot
                    continue;
                }

                // Non-success statuses throw from ReadAsync. Whether they are retried depends on
                // the exception's IsTransient flag.
                return await BedolagaHttp.ReadAsync<T>(response, cancellationToken);
            }
            catch (Exception ex) when (attempt < options.MaxAttempts && IsTransient(ex, cancellationToken))
            {
                // The exception filter only matches before the last attempt, so the final failure
                // propagates unchanged. A caller cancellation during the delay ends the loop.
                await Task.Delay(Backoff(attempt), time, cancellationToken);
            }
        }
    }

    /// <summary>
    /// A TaskCanceledException without caller cancellation is how HttpClient reports its own
    /// Timeout.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        BedolagaApiException api => api.IsTransient,
        HttpRequestException => true,
        TaskCanceledException => !cancellationToken.IsCancellationRequested, // timeout, not caller cancel
        _ => false,
    };

    /// <summary>
    /// With a 500 ms base, attempt 1 waits 500 ms plus jitter and attempt 3 waits 2000 ms plus
    /// jitter. The jitter is anywhere from zero up to, but not including, one base delay.
    /// </summary>
    private TimeSpan Backoff(int attempt)
    {
        var exponential = options.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        var jitter = Random.Shared.NextDouble() * options.RetryBaseDelay.TotalMilliseconds;
        return TimeSpan.FromMilliseconds(exponential + jitter);
    }

    public Task<PurchaseOptionsDto> GetPurchaseOptionsAsync(CancellationToken cancellationToken)
        => GetAsync<PurchaseOptionsDto>("cabinet/subscription/purchase-options", cancellationToken);

    public async Task<TariffPreviewDto?> PreviewTariffAsync(
        int tariffId, int periodDays, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "cabinet/subscription/purchase-tariff/preview")
            {
                Content = BedolagaHttp.Json(new { tariffId, periodDays }),
            }, cancellationToken);

        // A bare 404 ("Not Found") or 405 ("Method Not Allowed") means the
        // backend lacks this endpoint, so preview is unavailable; a 404/405
        // with any other detail is a real error.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            // The body is read once here, and the same exception object is either discarded or
            // thrown.
            var failure = await BedolagaHttp.ToExceptionAsync(response, cancellationToken);
            if (failure.Detail is null or "Not Found" or "Method Not Allowed")
                return null;
            throw failure;
        }

        return await BedolagaHttp.ReadAsync<TariffPreviewDto>(response, cancellationToken);
    }

    /// <summary>
    /// The checkoutId is sent with every purchase request. Together with SendOnceAsync, this keeps
    /// a tariff purchase to at most one send plus one after a 401.
    /// </summary>
    public async Task<TariffPurchaseResultDto> PurchaseTariffAsync(
        Guid checkoutId, int tariffId, int periodDays, CancellationToken cancellationToken)
    {
        using var response = await SendOnceAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "cabinet/subscription/purchase-tariff")
            {
                Content = BedolagaHttp.Json(new { checkoutId, tariffId, periodDays }),
            }, cancellationToken);
        return await BedolagaHttp.ReadAsync<TariffPurchaseResultDto>(response, cancellationToken);
    }
}
