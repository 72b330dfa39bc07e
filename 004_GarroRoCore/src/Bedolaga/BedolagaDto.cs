/*
 * Records that the cabinet API's JSON responses deserialize into: deep-link token, user profile,
 * auth response, refreshed token pair and subscription status. Each property is bound to its
 * camelCase field with JsonPropertyName, so mapping does not depend on the serializer's naming
 * policy.
 */
using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// ExpiresIn is a plain integer from the JSON field "expiresIn", in seconds.
/// </summary>
public sealed record DeepLinkTokenDto(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("botUsername")] string BotUsername,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn);

/// <summary>
/// Telegram id and the name fields may be absent, while the balance is always a plain kopek amount.
/// </summary>
public sealed record UserDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("telegramId")] long? TelegramId,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("firstName")] string? FirstName,
    [property: JsonPropertyName("lastName")] string? LastName,
    [property: JsonPropertyName("balanceKopeks")] long BalanceKopeks,
    [property: JsonPropertyName("language")] string? Language);

/// <summary>
/// Carries a token pair together with the signed-in user's profile.
/// </summary>
public sealed record AuthResponseDto(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn,
    [property: JsonPropertyName("user")] UserDto User);

public sealed record TokenPairDto(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn);

/// <summary>
/// Subscription may be null. The device service then treats an uncertain purchase as unverified
/// instead of reading a device limit.
/// </summary>
public sealed record SubscriptionStatusDto(
    [property: JsonPropertyName("hasSubscription")] bool HasSubscription,
    [property: JsonPropertyName("subscription")] SubscriptionDto? Subscription);
