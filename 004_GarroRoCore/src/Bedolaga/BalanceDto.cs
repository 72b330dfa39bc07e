/*
 * Immutable records for a balance and a page of transactions, holding money as whole kopeks; only
 * CreatedAt uses a custom JSON converter.
 */
using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

public sealed record BalanceDto(
    long BalanceKopeks,
    double BalanceRubles);

public sealed record TransactionDto(
    long Id,
    string Type,
    long AmountKopeks,
    string Description,
    string? PaymentMethod,
    bool IsCompleted,
    [property: JsonConverter(typeof(UtcDateTimeOffsetConverter))] DateTimeOffset? CreatedAt);

public sealed record TransactionListDto(
    IReadOnlyList<TransactionDto> Items,
    int Total,
    int Page,
    int Pages);
