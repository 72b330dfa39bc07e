/*
 * IsTransient holds for 500, 408 and 429 and not for 402; the second constructor argument is null
 * throughout.
 */
using System.Net;
using GarroRo.Core.Bedolaga;
using Xunit;

namespace GarroRo.Tests.Core;

public class BedolagaApiExceptionTests
{
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, true)]
    [InlineData(HttpStatusCode.RequestTimeout, true)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.PaymentRequired, false)]
    public void OnlyServerFailuresTimeoutsAndRateLimitsAreTransient(HttpStatusCode status, bool transient)
        => Assert.Equal(transient, new BedolagaApiException(status, null).IsTransient);
}
