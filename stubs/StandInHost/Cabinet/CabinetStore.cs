// Stand-in for the Bedolaga cabinet's tariff store: the catalogue with its periods, the price
// preview and the purchase, charged from the balance (so, with the balance at zero, a 402) and
// idempotent per checkout id. Store errors carry {"code", "message"} in detail, as the client
// parses them.
namespace GarroRo.StandIns.Cabinet;

public static partial class CabinetEndpoints
{
    private static void MapStore(RouteGroupBuilder cabinet, CabinetState state)
    {
        cabinet.MapGet("/subscription/purchase-options", () =>
        {
            lock (state.Sync)
            {
                var sub = state.Subscription;
                return Json(new
                {
                    SalesMode = "tariffs",
                    Tariffs = state.Tariffs.Select(t => TariffJson(t, t == state.CurrentTariff)),
                    CurrentTariffId = state.CurrentTariff?.Id,
                    state.User.BalanceKopeks,
                    SubscriptionStatus = sub is null ? null : SubscriptionStatusOf(state, sub),
                    HasSubscription = sub is not null,
                });
            }
        });

        cabinet.MapPost("/subscription/purchase-tariff/preview", async (HttpRequest request) =>
        {
            var body = await BodyAsync<TariffRequest>(request);
            if (body?.TariffId is not { } tariffId || body.PeriodDays is not { } days)
                return Invalid("tariff_id and period_days are required");
            lock (state.Sync)
            {
                if (FindPeriod(state, tariffId, days, out var tariff, out var period) is { } refusal)
                    return refusal;
                var balance = state.User.BalanceKopeks;
                return Json(new
                {
                    TariffId = tariffId,
                    PeriodDays = days,
                    TotalKopeks = period.PriceKopeks,
                    DiscountKopeks = period.OriginalPriceKopeks is { } original ? original - period.PriceKopeks : 0,
                    BalanceKopeks = balance,
                    MissingKopeks = Math.Max(0, period.PriceKopeks - balance),
                    PurchaseKind = state.Subscription is null ? "new" : tariff == state.CurrentTariff ? "renewal" : "switch",
                    BillingMode = "period",
                });
            }
        });

        cabinet.MapPost("/subscription/purchase-tariff", async (HttpRequest request) =>
        {
            var body = await BodyAsync<TariffPurchaseRequest>(request);
            if (body?.CheckoutId is not { } checkoutId || body.TariffId is not { } tariffId || body.PeriodDays is not { } days)
                return Invalid("checkout_id, tariff_id and period_days are required");
            lock (state.Sync)
            {
                // A checkout that already went through is answered again without a second charge.
                if (state.Checkouts.TryGetValue(checkoutId, out var done))
                    return Json(new { Success = true, done.Message, done.ChargedAmount, AlreadyProcessed = true });

                if (FindPeriod(state, tariffId, days, out var tariff, out var period) is { } refusal)
                    return refusal;
                if (!state.TryCharge(period.PriceKopeks, $"Оплата тарифа «{tariff.Name}» на {days} дней"))
                    return Error(StatusCodes.Status402PaymentRequired, new
                    {
                        Code = "insufficient_funds",
                        Message = $"Недостаточно средств на балансе. Не хватает {Rubles(period.PriceKopeks - state.User.BalanceKopeks)}",
                    });

                var now = state.Time.GetUtcNow();
                if (state.Subscription is { } sub && sub.Tariff == tariff)
                {
                    sub.EndDate = (sub.EndDate > now ? sub.EndDate : now).AddDays(days);
                }
                else
                {
                    // A new tariff starts a new term with that tariff's device limit and fresh traffic.
                    var feedToken = state.Subscription?.FeedToken ?? CabinetState.RandomToken(18);
                    state.Subscription = new CabinetSubscription(state.Subscription?.Id ?? state.NextId(), tariff, now.AddDays(days), feedToken);
                }

                done = new TariffPurchase($"Тариф «{tariff.Name}» оплачен на {days} дней", period.PriceKopeks);
                state.Checkouts[checkoutId] = done;
                return Json(new { Success = true, done.Message, done.ChargedAmount, AlreadyProcessed = false });
            }
        });
    }

    private static object TariffJson(CabinetTariff tariff, bool isCurrent)
    {
        var best = BestDiscount(tariff);
        return new
        {
            tariff.Id,
            tariff.Name,
            tariff.Description,
            tariff.IsHighlighted,
            tariff.TrafficLimitGb,
            TrafficLimitLabel = tariff.TrafficLimitGb is { } gb ? $"{gb} ГБ" : "Безлимит",
            IsUnlimitedTraffic = tariff.TrafficLimitGb is null,
            tariff.DeviceLimit,
            ServersCount = tariff.Servers.Count,
            Servers = tariff.Servers.Select(s => new { s.Uuid, s.Name }),
            Periods = tariff.Periods.Select(p => new
            {
                p.Days,
                Label = PeriodLabel(p.Days),
                p.PriceKopeks,
                PricePerMonthKopeks = p.Days >= 30 ? p.PriceKopeks * 30 / p.Days : (long?)null,
                IsHighlighted = p.Days == best,
                p.OriginalPriceKopeks,
                DiscountPercent = DiscountPercent(p.PriceKopeks, p.OriginalPriceKopeks),
            }),
            IsCurrent = isCurrent,
            IsAvailable = true,
            tariff.IsDaily,
        };
    }

    /// <summary>The tariff and period a preview or purchase names, or the store's refusal.</summary>
    private static IResult? FindPeriod(CabinetState state, int tariffId, int days,
        out CabinetTariff tariff, out (int Days, long PriceKopeks, long? OriginalPriceKopeks) period)
    {
        tariff = state.Tariffs.FirstOrDefault(t => t.Id == tariffId)!;
        period = default;
        if (tariff is null)
            return Error(StatusCodes.Status404NotFound, new { Code = "tariff_not_found", Message = "Тариф не найден" });
        if (tariff.IsDaily)
            return Error(StatusCodes.Status400BadRequest, new { Code = "daily_tariff", Message = "Посуточный тариф подключается в личном кабинете" });
        if (!tariff.Periods.Any(p => p.Days == days))
            return Error(StatusCodes.Status400BadRequest, new { Code = "period_not_found", Message = "У тарифа нет такого срока" });
        period = tariff.Periods.First(p => p.Days == days);
        return null;
    }

    /// <summary>The period with the largest discount is the one the cabinet highlights.</summary>
    private static int? BestDiscount(CabinetTariff tariff)
        => tariff.Periods.Where(p => p.OriginalPriceKopeks is not null)
            .OrderByDescending(p => DiscountPercent(p.PriceKopeks, p.OriginalPriceKopeks))
            .Select(p => (int?)p.Days).FirstOrDefault();

    private static int? DiscountPercent(long price, long? original)
        => original is > 0 && original > price ? (int)Math.Round((original.Value - price) * 100.0 / original.Value) : null;

    /// <summary>"1 день", "3 месяца", "12 месяцев": whole months for multiples of 30 days.</summary>
    private static string PeriodLabel(int days)
    {
        var (n, one, few, many) = days % 30 == 0 ? (days / 30, "месяц", "месяца", "месяцев") : (days, "день", "дня", "дней");
        var word = n % 10 == 1 && n % 100 != 11 ? one : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many;
        return $"{n} {word}";
    }

    private sealed record TariffRequest(int? TariffId, int? PeriodDays);

    private sealed record TariffPurchaseRequest(Guid? CheckoutId, int? TariffId, int? PeriodDays);
}
