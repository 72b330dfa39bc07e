namespace GarroRo.Core.Domain;

/// <summary>Одна опция длительности подписки.</summary>
/// <param name="Days">Длительность в днях.</param>
/// <param name="Label">Показание человекам: «1 месяц», «3 месяца».</param>
/// <param name="PriceKopeks">Цена опции в копейках.</param>
/// <param name="PricePerMonthKopeks">Цена из расчёта за месяц (если есть скидка на длинный период).</param>
/// <param name="IsHighlighted">Выделить опцию в UI (например, помечена как выгодная).</param>
/// <param name="OriginalPriceKopeks">«Старая» цена до скидки, зачёркнутая.</param>
/// <param name="DiscountPercent">Процент скидки для бейджа (<c>−17 %</c>).</param>
public sealed record StorePeriod(
    int Days,
    string Label,
    long PriceKopeks,
    long? PricePerMonthKopeks,
    bool IsHighlighted,
    long? OriginalPriceKopeks,
    int? DiscountPercent);
