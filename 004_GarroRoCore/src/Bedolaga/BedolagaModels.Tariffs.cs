namespace GarroRo.Core.Bedolaga;

/// <summary>
/// Подробный код бэкенда Bedolaga, прилетающий в поле <c>detail</c> ошибки API
/// в виде JSON вида <c>{"code": "...", "message": "..."}</c>.
/// </summary>
public static class BedolagaErrorDetail
{
    /// <summary>
    /// Достаёт код и сообщение. [detail] может и не быть JSON вовсе (прокси, старый
    /// бэкенд) — тогда [code] не знаем, а [message] — сырой [detail], чтобы его
    /// всё равно показали как есть.
    /// </summary>
    public static (string? Code, string? Message) Parse(string? detail)
    {
        // Whitespace-only or null detail is returned unchanged; the first-character check keeps
        // plain text off the JSON parser.
        if (string.IsNullOrWhiteSpace(detail) || detail.TrimStart()[0] != '{')
            return (null, detail);
        try
        {
            // Text that starts with a brace but is not valid JSON lands in the catch below and
            // comes back raw.
            using var document = System.Text.Json.JsonDocument.Parse(detail);
            var root = document.RootElement;
            // A missing or non-string code gives null rather than failing the whole parse.
            var code = root.TryGetProperty("code", out var c)
                       && c.ValueKind == System.Text.Json.JsonValueKind.String
                ? c.GetString() : null;
            var message = root.TryGetProperty("message", out var m)
                          && m.ValueKind == System.Text.Json.JsonValueKind.String
                ? m.GetString() : null;
            return (code, message);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated like non-JSON: the raw detail becomes the message.
            return (null, detail);
        }
    }
}

/// <summary>
/// Результат предпросмотра покупки: что спишется за выбранный тариф и период,
/// и насколько хватает баланса.
/// </summary>
public sealed record TariffPreviewDto(
    int TariffId,
    int PeriodDays,
    long TotalKopeks,
    long DiscountKopeks,
    long BalanceKopeks,
    long MissingKopeks,
    string PurchaseKind,
    string? BillingMode);

/// <summary>
/// Результат вызова покупки. <c>AlreadyProcessed</c> — повтор по тому же
/// ключу идемпотентности.
/// </summary>
public sealed record TariffPurchaseResultDto(
    bool Success,
    string Message,
    long? ChargedAmount,
    bool AlreadyProcessed);
