using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// <see cref="ISubscriptionService"/> поверх кабинетного API Bedolaga
/// (<see cref="IBedolagaCabinetApi"/>): подписка/трафик и число устройств.
/// Бэкенд отдаёт трафик и срок подписки прямо в полях ответа подписки (не отдельным
/// эндпоинтом).
/// </summary>
public sealed class BedolagaSubscriptionService : ISubscriptionService
{
    private IBedolagaCabinetApi _api;
    /// <summary>
    /// Binary gigabyte: 1 GB = 1024^3 bytes.
    /// </summary>
    private const long BytesPerGb = 1_073_741_824L;

    public BedolagaSubscriptionService(IBedolagaCabinetApi api) => _api = api;

    public async Task<SubscriptionSnapshot> GetSubscriptionAsync(CancellationToken cancellationToken)
    {
        var status = await _api.GetSubscriptionAsync(cancellationToken);
        // Reporting no subscription, or sending none, both map to Absent without asking for
        // devices.
        if (!status.HasSubscription || status.Subscription is not { } sub)
            return new SubscriptionSnapshot(SubscriptionStatus.Absent, null, null);

        var devicesUsed = default(int?);
        // The device count is optional. On an API or HTTP error it stays null and the snapshot is
        // still returned; cancellation is not caught here.
        try
        {
            var devices = await _api.GetDevicesAsync(cancellationToken);
            devicesUsed = devices.Total;
        }
        catch (Exception ex) when (ex is BedolagaApiException or HttpRequestException)
        {
            // лимит устройств вторичен относительно статуса/трафика — не прерываем
        }

        return Map(sub, devicesUsed);
    }

    /// <summary>
    /// <c>active</c>/<c>trial</c> — активно; <c>pending</c> — ещё не оплачено/активировано;
    /// <c>expired</c> — срок истёк; <c>disabled</c>/<c>limited</c> — приостановлено.
    /// <c>is_active</c> и <c>is_expired</c> уточняют активный/истёкший статус, а для
    /// неизвестного кода определяют его сами.
    /// </summary>
    internal static SubscriptionSnapshot Map(SubscriptionDto sub, int? devicesUsed)
    {
        // A status code that is not listed falls back to the IsExpired and then IsActive flags.
        var status = sub.Status.ToLowerInvariant() switch
        {
            "active" or "trial" => SubscriptionStatus.Active,
            "expired" => SubscriptionStatus.Expired,
            "disabled" or "limited" => SubscriptionStatus.Suspended,
            "pending" => SubscriptionStatus.Absent, // ещё не оплачено/активировано — по сути как без подписки
            _ => sub.IsExpired ? SubscriptionStatus.Expired : sub.IsActive ? SubscriptionStatus.Active : SubscriptionStatus.Suspended,
        };
        // статус "active", но срок прошёл или флаг сброшен — показываем как фактически истёк
        if (status == SubscriptionStatus.Active && (sub.IsExpired || !sub.IsActive))
            status = sub.IsExpired ? SubscriptionStatus.Expired : SubscriptionStatus.Suspended;

        var tariff = !string.IsNullOrWhiteSpace(sub.TariffName) ? sub.TariffName : sub.IsTrial ? Strings.PlanTrial : Strings.PlanDefault;
        // A limit of zero, a negative limit or no limit gives null, which means unlimited.
        // Example: 50 GB gives 53687091200 bytes.
        var trafficLimit = sub.TrafficLimitGb is > 0 ? sub.TrafficLimitGb * BytesPerGb : null;
        // Fractional GB is truncated to whole bytes. Example: 1.5 GB gives 1610612736.
        var trafficUsed = sub.TrafficUsedGb is { } used ? (long)(used * BytesPerGb) : (long?)null;

        var info = new SubscriptionInfo(tariff, sub.EndDate, trafficUsed, trafficLimit, devicesUsed, sub.DeviceLimit);
        return new SubscriptionSnapshot(status, info, null);
    }
}
