namespace GarroRo.Core.Domain;

/// <summary>Предкассовый расчёт: какой тариф/период/цена.</summary>
/// <param name="Tariff">Выбранный тариф.</param>
/// <param name="Period">Выбранный период.</param>
/// <param name="TotalKopeks">К оплате, копейки.</param>
/// <param name="DiscountKopeks">Размер скидки, иначе <c>0</c>.</param>
/// <param name="BalanceKopeks">Текущий баланс пользователя, для бейджа «не хватает N».</param>
/// <param name="FromPreview"><c>true</c>, если значение в котировке получено от сервера;
/// <c>false</c> — офлайн-fallback локальным каталогом.</param>
/// <param name="CheckoutId">Correlation id покупки.</param>
public sealed record TariffQuote(
    StoreTariff Tariff,
    StorePeriod Period,
    long TotalKopeks,
    long DiscountKopeks,
    long BalanceKopeks,
    bool FromPreview,
    Guid CheckoutId)
{
    /// <summary>Сколько копеек не хватает на балансе. <c>0</c> — средств достаточно.</summary>
    public long MissingKopeks =>
        Math.Max(0, TotalKopeks - BalanceKopeks);
}
