using System.Net;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// A non-success answer of the cabinet API. Detail is the server's own "detail" text, null when
/// the body carried none.
/// </summary>
public sealed class BedolagaApiException(HttpStatusCode statusCode, string? detail)
    : Exception(detail is null ? $"Cabinet API error {(int)statusCode}" : $"Cabinet API error {(int)statusCode}: {detail}")
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? Detail { get; } = detail;

    /// <summary>401/403: the session is not accepted.</summary>
    public bool IsAuthRejected => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    public bool IsRateLimited => StatusCode == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// 5xx, 408 and 429 may succeed on a later try; 402 and every other 4xx are final answers.
    /// </summary>
    public bool IsTransient => (int)StatusCode >= 500 || StatusCode == HttpStatusCode.RequestTimeout || IsRateLimited;
}

/// <summary>A server reply that breaks the cabinet protocol (a required part is missing).</summary>
public sealed class BedolagaProtocolException(string message) : Exception(message);
