namespace GarroRo.Core.Domain;

/// <summary>Исход подтверждения покупки тарифа.</summary>
/// <param name="Outcome">Итог покупки.</param>
/// <param name="ChargedKopeks">Фактически списанная сумма, копейки; <c>null</c> отсутствует.</param>
/// <param name="Message">Текст с деталями провала.</param>
public sealed record TariffPurchaseResult(
    PurchaseOutcome Outcome,
    long? ChargedKopeks,
    string? Message);
