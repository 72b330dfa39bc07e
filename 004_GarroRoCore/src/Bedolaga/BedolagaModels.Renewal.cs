using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

public sealed record SupportConfigDto(bool TicketsEnabled, string? SupportType, string? SupportUrl, string? SupportUsername);
/// <summary>
/// Amounts are whole kopeks as long integers, which avoids rounding in prices.
/// </summary>
public sealed record RenewalOptionDto(int PeriodDays, long PriceKopeks, int DiscountPercent, long? OriginalPriceKopeks, bool IsHighlighted);
public sealed record PaymentCheckDto(bool Success, string? Message, PendingPaymentDto? Payment, bool StatusChanged);
/// <summary>
/// NewEndDate goes through the UTC converter, so a date string without an offset is taken as UTC
/// rather than local time.
/// </summary>
public sealed record RenewResultDto(string Message, [property: JsonConverter(typeof(UtcDateTimeOffsetConverter))] DateTimeOffset? NewEndDate, long AmountPaidKopeks);
