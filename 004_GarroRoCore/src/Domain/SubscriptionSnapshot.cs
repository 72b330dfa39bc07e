namespace GarroRo.Core.Domain;

/// <summary>Текущее состояние подписки пользователя.</summary>
/// <param name="Status">Статус загрузки/доступности.</param>
/// <param name="Info">Заполнен, когда подписка есть: <see cref="SubscriptionStatus.Active"/>, <see cref="SubscriptionStatus.Expired"/>, <see cref="SubscriptionStatus.Suspended"/>.</param>
/// <param name="Error">Человекочитаемая причина для <see cref="SubscriptionStatus.Error"/>.</param>
public sealed record SubscriptionSnapshot(
    SubscriptionStatus Status,
    SubscriptionInfo? Info = null,
    string? Error = null)
{
    /// <summary>Заглушка до первого обновления — подписка ещё не получена и не диагностирована как недоступная.</summary>
    public static SubscriptionSnapshot Unknown { get; } = new(SubscriptionStatus.Unknown);
}
