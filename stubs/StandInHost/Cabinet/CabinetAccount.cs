// Stand-in for the Bedolaga cabinet's account endpoints: the subscription, its connection link,
// the registered devices with extra device slots, and the support settings.
namespace GarroRo.StandIns.Cabinet;

public static partial class CabinetEndpoints
{
    private static void MapAccount(RouteGroupBuilder cabinet, CabinetState state)
    {
        cabinet.MapGet("/subscription", (HttpRequest request) =>
        {
            lock (state.Sync)
            {
                // The outer name is camelCase as the client reads it; a dictionary key keeps it as written.
                return Json(new Dictionary<string, object?>
                {
                    ["hasSubscription"] = state.Subscription is not null,
                    ["subscription"] = state.Subscription is { } sub ? SubscriptionJson(state, sub, request) : null,
                });
            }
        });

        cabinet.MapGet("/subscription/connection-link", (HttpRequest request) =>
        {
            lock (state.Sync)
            {
                if (state.Subscription is not { } sub)
                    return Error(StatusCodes.Status404NotFound, "Подписка не найдена");
                var url = FeedUrl(sub, request);
                return Json(new
                {
                    SubscriptionUrl = url,
                    DisplayLink = url,
                    HappCryptoLink = (string?)null,
                    HideLink = false,
                    ConnectMode = "subscription",
                });
            }
        });

        cabinet.MapGet("/subscription/devices", () =>
        {
            lock (state.Sync)
            {
                if (state.Subscription is not { } sub)
                    return Error(StatusCodes.Status404NotFound, "Подписка не найдена");
                return Json(new
                {
                    Devices = state.Devices.Select(d => new
                    {
                        d.Hwid,
                        d.Platform,
                        d.DeviceModel,
                        d.LocalName,
                        CreatedAt = d.CreatedAt.ToString("O"),
                    }),
                    Total = state.Devices.Count,
                    DeviceLimit = sub.DeviceLimit,
                });
            }
        });

        cabinet.MapDelete("/subscription/devices/{hwid}", (string hwid) =>
        {
            lock (state.Sync)
            {
                if (state.Subscription is null)
                    return Error(StatusCodes.Status404NotFound, "Подписка не найдена");
                if (state.Devices.RemoveAll(d => string.Equals(d.Hwid, hwid, StringComparison.OrdinalIgnoreCase)) == 0)
                    return Error(StatusCodes.Status404NotFound, "Устройство не найдено");
                return Json(new { Success = true, Message = "Устройство удалено" });
            }
        });

        cabinet.MapGet("/subscription/devices/price", (int? devices) =>
        {
            if (devices is not > 0)
                return Invalid("devices must be a positive number");
            lock (state.Sync)
            {
                var quote = QuoteSlots(state, devices.Value);
                return Json(new
                {
                    Available = quote.Reason is null,
                    quote.Reason,
                    quote.ReasonCode,
                    Devices = devices,
                    PricePerDeviceKopeks = quote.Reason is null ? quote.PerDevice : (long?)null,
                    TotalPriceKopeks = quote.Reason is null ? quote.PerDevice * devices : null,
                    CurrentDeviceLimit = state.Subscription?.DeviceLimit,
                    MaxDeviceLimit = CabinetState.MaxDeviceLimit,
                    CanAdd = quote.CanAdd,
                    DaysLeft = quote.DaysLeft,
                    DiscountPercent = 0,
                });
            }
        });

        cabinet.MapPost("/subscription/devices/purchase", async (HttpRequest request) =>
        {
            var body = await BodyAsync<DevicePurchaseRequest>(request);
            if (body?.Devices is not > 0)
                return Invalid("devices must be a positive number");
            lock (state.Sync)
            {
                var count = body.Devices.Value;
                var quote = QuoteSlots(state, count);
                if (quote.Reason is not null)
                    return Error(StatusCodes.Status400BadRequest, quote.Reason);
                var total = quote.PerDevice * count;
                if (!state.TryCharge(total, $"Дополнительные устройства: {count}"))
                    return Error(StatusCodes.Status402PaymentRequired,
                        $"Недостаточно средств на балансе: нужно {Rubles(total)}, на балансе {Rubles(state.User.BalanceKopeks)}");

                state.Subscription!.DeviceLimit += count;
                return Json(new
                {
                    Success = true,
                    Message = $"Добавлено устройств: {count}",
                    DevicesAdded = count,
                    NewDeviceLimit = state.Subscription.DeviceLimit,
                    PriceKopeks = total,
                    BalanceKopeks = state.User.BalanceKopeks,
                });
            }
        });

        cabinet.MapGet("/info/support-config", (HttpRequest request) => Json(new
        {
            TicketsEnabled = false,
            SupportType = "url",
            SupportUrl = Origin(request) + "/support",
            SupportUsername = "GarroRoSupport",
        }));
    }

    internal static object SubscriptionJson(CabinetState state, CabinetSubscription sub, HttpRequest request)
    {
        var status = SubscriptionStatusOf(state, sub);
        return new
        {
            sub.Id,
            Status = status,
            IsTrial = false,
            sub.EndDate,
            DaysLeft = DaysLeft(state, sub),
            sub.Tariff.TrafficLimitGb,
            TrafficUsedGb = Math.Round(sub.TrafficUsedGb, 2),
            sub.DeviceLimit,
            Servers = sub.Tariff.Servers.Select(s => new { s.Uuid, s.Name, s.CountryCode }),
            SubscriptionUrl = FeedUrl(sub, request),
            HideSubscriptionLink = false,
            IsActive = status == "active",
            IsExpired = status == "expired",
            IsLimited = status == "limited",
            TariffName = sub.Tariff.Name,
        };
    }

    /// <summary>active, expired (the term is over) or limited (the traffic is used up).</summary>
    internal static string SubscriptionStatusOf(CabinetState state, CabinetSubscription sub)
        => sub.EndDate <= state.Time.GetUtcNow() ? "expired"
            : sub.Tariff.TrafficLimitGb is { } limit && sub.TrafficUsedGb >= limit ? "limited"
            : "active";

    /// <summary>The subscription feed on this same host; the feed endpoint serves /feed/{token}.</summary>
    internal static string FeedUrl(CabinetSubscription sub, HttpRequest request) => $"{Origin(request)}/feed/{sub.FeedToken}";

    /// <summary>Whole days left of the term, never negative.</summary>
    internal static int DaysLeft(CabinetState state, CabinetSubscription sub)
        => Math.Max(0, (int)(sub.EndDate - state.Time.GetUtcNow()).TotalDays);

    /// <summary>
    /// The price of one more device slot for the rest of the term (30 days cost
    /// DeviceSlotMonthKopeks, rounded up to whole roubles), or the reason slots cannot be added.
    /// </summary>
    private static (long PerDevice, int? CanAdd, int? DaysLeft, string? Reason, string? ReasonCode) QuoteSlots(CabinetState state, int devices)
    {
        if (state.Subscription is not { } sub)
            return (0, null, null, "Нет активной подписки", "no_subscription");
        var daysLeft = DaysLeft(state, sub);
        if (sub.EndDate <= state.Time.GetUtcNow())
            return (0, null, daysLeft, "Подписка истекла — сначала продлите её", "subscription_expired");
        var canAdd = CabinetState.MaxDeviceLimit - sub.DeviceLimit;
        if (devices > canAdd)
            return (0, canAdd, daysLeft, $"Можно добавить не больше {canAdd} устройств", "device_limit_reached");
        var perDevice = (CabinetState.DeviceSlotMonthKopeks * Math.Max(1, daysLeft) + 30 * 100 - 1) / (30 * 100) * 100;
        return (perDevice, canAdd, daysLeft, null, null);
    }

    private sealed record DevicePurchaseRequest(int? Devices);
}
