using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Bedolaga;

/// <summary>The public login endpoints — they take no access token.</summary>
public interface IBedolagaAuthApi
{
    /// <summary>
    /// Returns the bot and token that SessionService validates before building the login link.
    /// </summary>
    Task<DeepLinkTokenDto> RequestDeepLinkAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Called repeatedly until Completed, Denied, Expired or the local deadline.
    /// </summary>
    Task<DeepLinkPollResult> PollDeepLinkAsync(string token, CancellationToken cancellationToken);
    /// <summary>
    /// The response may rotate the refresh token; callers persist it when it changes.
    /// </summary>
    Task<TokenPairDto> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
    /// <summary>
    /// SessionService treats this call as best-effort; it clears local state before calling.
    /// </summary>
    Task LogoutAsync(string refreshToken, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the token explicitly because it runs during restore, before any provider is in use.
    /// </summary>
    Task<UserDto> GetMeAsync(string accessToken, CancellationToken cancellationToken);
}

/// <summary>The account surface of the cabinet.</summary>
public interface IBedolagaCabinetApi
{
    Task<UserDto> GetMeAsync(CancellationToken cancellationToken);
    Task<SubscriptionStatusDto> GetSubscriptionAsync(CancellationToken cancellationToken);
    Task<ConnectionLinkDto> GetConnectionLinkAsync(CancellationToken cancellationToken);
    /// <summary>The registered device list.</summary>
    Task<DevicesDto> GetDevicesAsync(CancellationToken cancellationToken);
    Task<BalanceDto> GetBalanceAsync(CancellationToken cancellationToken);

    /// <summary>The server's price quote for the given number of device slots.</summary>
    Task<DevicePriceDto> GetDevicePriceAsync(int devices, CancellationToken cancellationToken);
    /// <summary>Removal of one registered device.</summary>
    Task DeleteDeviceAsync(string hwid, CancellationToken cancellationToken);
    Task<DevicePurchaseResultDto> PurchaseDevicesAsync(int devices, CancellationToken cancellationToken);
    Task<TransactionListDto> GetTransactionsAsync(int perPage, CancellationToken cancellationToken);

    /// <summary>Enabled top-up methods with their current limits.</summary>
    Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The amount is in kopeks, so 150 roubles is 15000.
    /// </summary>
    Task<TopUpResultDto> CreateTopUpAsync(long amountKopeks, string method, string? option, CancellationToken cancellationToken);
    Task<PendingPaymentListDto> GetPendingPaymentsAsync(CancellationToken cancellationToken);
    Task<PaymentCheckDto> CheckPaymentAsync(string method, long paymentId, CancellationToken cancellationToken);

    Task<IReadOnlyList<RenewalOptionDto>> GetRenewalOptionsAsync(CancellationToken cancellationToken);
    Task<RenewResultDto> RenewAsync(int periodDays, CancellationToken cancellationToken);
    Task<SupportConfigDto> GetSupportConfigAsync(CancellationToken cancellationToken);
}

/// <summary>New-client store. Catalog reads, one preview, one checkout.</summary>
public interface IBedolagaStoreApi
{
    Task<PurchaseOptionsDto> GetPurchaseOptionsAsync(CancellationToken cancellationToken);

    /// <summary>Exact charge for a tariff/term.</summary>
    Task<TariffPreviewDto?> PreviewTariffAsync(int tariffId, int periodDays, CancellationToken cancellationToken);

    /// <summary>
    /// The checkout id is passed with every purchase call, so repeated sends can be tied to one
    /// checkout.
    /// </summary>
    Task<TariffPurchaseResultDto> PurchaseTariffAsync(
        Guid checkoutId, int tariffId, int periodDays, CancellationToken cancellationToken);
}

/// <summary>Lets the session client supply a valid access token on demand.</summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Null means no session; forceRefresh skips the cached token even while it is still valid.
    /// </summary>
    Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);
}
