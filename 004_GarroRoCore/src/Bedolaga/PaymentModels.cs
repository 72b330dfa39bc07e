/*
 * Immutable records carry top-up payment data: the available methods with their options, limits
 * and quick amounts, the result of creating a top-up with its external payment URL, and pending
 * payments grouped in a list. Every money amount is a long count of kopeks. A pending payment's
 * CreatedAt is nullable and goes through a custom JSON converter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

/// <summary>Вариант внутри одного метода.</summary>
public sealed record PaymentOptionDto(string Id, string Name, string Description);

/// <summary>Метод пополнения с его доступными вариантами.</summary>
public sealed record PaymentMethodDto(
    string Id,
    string Name,
    string Description,
    long MinAmountKopeks,
    long MaxAmountKopeks,
    bool IsAvailable,
    IReadOnlyList<PaymentOptionDto> Options,
    IReadOnlyList<long> QuickAmounts);

/// <summary>Ответ на создание платежа пополнения — содержит внешний URL оплаты.</summary>
public sealed record TopUpResultDto(
    string PaymentId,
    string PaymentUrl,
    long AmountKopeks,
    string Status);

/// <summary>Непогашенный платёж.</summary>
public sealed record PendingPaymentDto(
    long Id,
    string Method,
    string MethodDisplay,
    string Identifier,
    long AmountKopeks,
    string Status,
    string StatusText,
    bool IsPaid,
    bool IsCheckable,
    [property: JsonConverter(typeof(UtcDateTimeOffsetConverter))]
    DateTimeOffset? CreatedAt,
    string PaymentUrl);

/// <summary>
/// Total is stored apart from Items, and nothing here checks that it equals Items.Count.
/// </summary>
public sealed record PendingPaymentListDto(
    IReadOnlyList<PendingPaymentDto> Items,
    int Total);
