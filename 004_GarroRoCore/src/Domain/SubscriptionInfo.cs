namespace GarroRo.Core.Domain;

/// <summary>Публичная сводка подписки пользователя без чувствительных полей.</summary>
/// <param name="PlanName">Название тарифа.</param>
/// <param name="ExpiresAt">UTC-момент окончания подписки. <c>null</c> у подписки без срока.</param>
/// <param name="TrafficUsedBytes">Израсходованный трафик, байты.</param>
/// <param name="TrafficLimitBytes">Лимит трафика, байты.</param>
/// <param name="DevicesUsed">Число подключённых устройств.</param>
/// <param name="DevicesLimit">Лимит устройств.</param>
public sealed record SubscriptionInfo(
    string? PlanName,
    DateTimeOffset? ExpiresAt,
    long? TrafficUsedBytes,
    long? TrafficLimitBytes,
    int? DevicesUsed,
    int? DevicesLimit);
