// Stand-in for the Bedolaga cabinet's billing side: balance, history, top-up invoices with their
// payment page, payment checks and renewal from the balance. No money ever moves here: an invoice
// stays unpaid and the balance unchanged, so anything priced above the balance ends in 402
// (insufficient funds). Only a test's own call to the test-only endpoint, mapped when the host is
// started with GARRORO_STANDIN_TEST_HOOKS=1, marks an invoice paid and credits the balance.
using System.Net;

namespace GarroRo.StandIns.Cabinet;

public static partial class CabinetEndpoints
{
    /// <summary>How long a paid invoice stays in the pending list, so a polling app sees it turn paid.</summary>
    private static readonly TimeSpan PaidShownFor = TimeSpan.FromMinutes(10);

    private static void MapBilling(RouteGroupBuilder cabinet, CabinetState state)
    {
        cabinet.MapGet("/balance", () =>
        {
            lock (state.Sync)
                return Json(new { state.User.BalanceKopeks, BalanceRubles = state.User.BalanceKopeks / 100.0 });
        });

        cabinet.MapGet("/balance/transactions", (int? page, HttpRequest request) =>
        {
            // per_page arrives snake_case, so it is read from the query.
            var size = Math.Clamp(int.TryParse(request.Query["per_page"], out var p) ? p : 20, 1, 100);
            var number = Math.Max(1, page ?? 1);
            lock (state.Sync)
            {
                var all = state.Transactions.OrderByDescending(t => t.CreatedAt).ToList();
                return Json(new
                {
                    Items = all.Skip((number - 1) * size).Take(size).Select(t => new
                    {
                        t.Id,
                        t.Type,
                        t.AmountKopeks,
                        t.Description,
                        t.PaymentMethod,
                        IsCompleted = true,
                        t.CreatedAt,
                    }),
                    Total = all.Count,
                    Page = number,
                    Pages = Math.Max(1, (all.Count + size - 1) / size),
                });
            }
        });

        cabinet.MapGet("/balance/payment-methods", () =>
        {
            lock (state.Sync)
                return Json(state.PaymentMethods);
        });

        cabinet.MapPost("/balance/topup", async (HttpRequest request) =>
        {
            var body = await BodyAsync<TopUpRequest>(request);
            if (body?.AmountKopeks is not { } amount || string.IsNullOrEmpty(body.Method))
                return Invalid("amount_kopeks and method are required");

            lock (state.Sync)
            {
                if (state.PaymentMethods.FirstOrDefault(m => m.Id == body.Method) is not { } method)
                    return Error(StatusCodes.Status400BadRequest, "Неизвестный способ оплаты");
                if (!method.IsAvailable)
                    return Error(StatusCodes.Status400BadRequest, "Способ оплаты временно недоступен");
                if (amount < method.MinAmountKopeks || amount > method.MaxAmountKopeks)
                    return Error(StatusCodes.Status400BadRequest,
                        $"Сумма пополнения должна быть от {Rubles(method.MinAmountKopeks)} до {Rubles(method.MaxAmountKopeks)}");
                var option = body.Option is null ? null : method.Options.FirstOrDefault(o => o.Id == body.Option);
                if (body.Option is not null && option is null)
                    return Error(StatusCodes.Status400BadRequest, "Неизвестный вариант оплаты");

                var payment = new CabinetPayment(state.NextId(), method, option, amount,
                    $"{method.Id}_{CabinetState.RandomToken(9)}", state.Time.GetUtcNow());
                state.Payments.Add(payment);
                return Json(new
                {
                    PaymentId = payment.Id.ToString(),
                    PaymentUrl = PaymentUrl(payment, request),
                    payment.AmountKopeks,
                    Status = "pending",
                });
            }
        });

        cabinet.MapGet("/balance/pending-payments", (HttpRequest request) =>
        {
            lock (state.Sync)
            {
                var now = state.Time.GetUtcNow();
                var items = state.Payments
                    .Where(p => p.PaidAt is null || now - p.PaidAt < PaidShownFor)
                    .OrderByDescending(p => p.CreatedAt)
                    .Select(p => PaymentJson(p, request))
                    .ToList();
                return Json(new { Items = items, Total = items.Count });
            }
        });

        cabinet.MapPost("/balance/pending-payments/{method}/{id:long}/check", (string method, long id, HttpRequest request) =>
        {
            lock (state.Sync)
            {
                if (state.Payments.FirstOrDefault(p => p.Id == id && p.Method.Id == method) is not { } payment)
                    return Error(StatusCodes.Status404NotFound, "Платёж не найден");
                var paid = payment.PaidAt is not null;
                var changed = paid && !payment.PaidReported;
                payment.PaidReported = paid;
                return Json(new
                {
                    Success = true,
                    Message = paid ? "Платёж оплачен, баланс пополнен" : "Платёж ещё не оплачен",
                    Payment = PaymentJson(payment, request),
                    StatusChanged = changed,
                });
            }
        });

        cabinet.MapGet("/subscription/renewal-options", () =>
        {
            lock (state.Sync)
            {
                if (state.Subscription is not { } sub)
                    return Error(StatusCodes.Status404NotFound, "Подписка не найдена");
                var best = BestDiscount(sub.Tariff);
                // A daily tariff is paid day by day from the balance and has nothing to renew.
                return Json(sub.Tariff.Periods.Where(_ => !sub.Tariff.IsDaily).Select(p => new
                {
                    PeriodDays = p.Days,
                    p.PriceKopeks,
                    DiscountPercent = DiscountPercent(p.PriceKopeks, p.OriginalPriceKopeks) ?? 0,
                    p.OriginalPriceKopeks,
                    IsHighlighted = p.Days == best,
                }).ToList());
            }
        });

        cabinet.MapPost("/subscription/renew", async (HttpRequest request) =>
        {
            var body = await BodyAsync<RenewRequest>(request);
            if (body?.PeriodDays is not { } days)
                return Invalid("period_days is required");

            lock (state.Sync)
            {
                if (state.Subscription is not { } sub)
                    return Error(StatusCodes.Status404NotFound, "Подписка не найдена");
                if (sub.Tariff.IsDaily || !sub.Tariff.Periods.Any(p => p.Days == days))
                    return Error(StatusCodes.Status400BadRequest, "Такого срока продления нет");
                var price = sub.Tariff.Periods.First(p => p.Days == days).PriceKopeks;
                if (!state.TryCharge(price, $"Продление тарифа «{sub.Tariff.Name}» на {days} дней"))
                    return Error(StatusCodes.Status402PaymentRequired,
                        $"Недостаточно средств на балансе. Не хватает {Rubles(price - state.User.BalanceKopeks)}");

                var now = state.Time.GetUtcNow();
                sub.EndDate = (sub.EndDate > now ? sub.EndDate : now).AddDays(days);
                return Json(new
                {
                    Message = $"Подписка продлена на {days} дней",
                    NewEndDate = sub.EndDate,
                    AmountPaidKopeks = price,
                });
            }
        });
    }

    /// <summary>The pages a browser opens from the app: the cabinet start page, support and the payment page.</summary>
    private static void MapPages(IEndpointRouteBuilder app, string basePath, CabinetState state)
    {
        app.MapGet(basePath + "/", () => Page("Личный кабинет (заглушка)",
            "Заглушка кабинета Bedolaga для разработки GarroRo. Все действия — в приложении."));

        app.MapGet("/support", () => Page("Поддержка (заглушка)",
            "Заглушка страницы поддержки. Здесь оператор сервиса отвечал бы на вопросы."));

        app.MapGet("/pay/{identifier}", (string identifier) =>
        {
            lock (state.Sync)
            {
                if (state.Payments.FirstOrDefault(p => p.Identifier == identifier) is not { } payment)
                    return Results.NotFound();
                return Page($"Счёт №{payment.Id} (заглушка)",
                    $"{payment.Method.Name}: {Rubles(payment.AmountKopeks)}. "
                    + (payment.PaidAt is null
                        ? "Это заглушка платёжной системы: деньги здесь не принимаются, счёт остаётся неоплаченным."
                        : "Счёт оплачен."));
            }
        });
    }

    /// <summary>Test-only: what the payment system does after a real payment. Never mapped by the start script.</summary>
    private static void MapTestHooks(IEndpointRouteBuilder app, CabinetState state)
    {
        app.MapPost("/test/payments/{id:long}/paid", (long id) =>
        {
            lock (state.Sync)
            {
                if (state.Payments.FirstOrDefault(p => p.Id == id) is not { } payment)
                    return Error(StatusCodes.Status404NotFound, "Платёж не найден");
                state.MarkPaid(payment);
                return Json(new { payment.Id, IsPaid = true, state.User.BalanceKopeks });
            }
        });
    }

    private static object PaymentJson(CabinetPayment payment, HttpRequest request)
    {
        var paid = payment.PaidAt is not null;
        return new
        {
            payment.Id,
            Method = payment.Method.Id,
            MethodDisplay = payment.Option is { } option ? $"{payment.Method.Name} ({option.Name})" : payment.Method.Name,
            payment.Identifier,
            payment.AmountKopeks,
            Status = paid ? "paid" : "pending",
            StatusText = paid ? "Оплачен" : "Ожидает оплаты",
            IsPaid = paid,
            IsCheckable = !paid,
            payment.CreatedAt,
            PaymentUrl = PaymentUrl(payment, request),
        };
    }

    private static string PaymentUrl(CabinetPayment payment, HttpRequest request) => $"{Origin(request)}/pay/{payment.Identifier}";

    internal static IResult Page(string title, string text)
        => Results.Content(
            $"<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title>"
            + $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></html>",
            "text/html; charset=utf-8");

    private sealed record TopUpRequest(long? AmountKopeks, string? Method, string? Option);

    private sealed record RenewRequest(int? PeriodDays);
}
