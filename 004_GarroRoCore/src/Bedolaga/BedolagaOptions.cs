using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarroRo.Core.Bedolaga;

/// <summary>Immutable configuration for <see cref="BedolagaCabinetApi"/>.</summary>
public sealed partial record BedolagaOptions
{
    /// <summary>Environment variable that may carry the absolute base URL; tests and one-off runs
    /// may set it directly. The environment value always wins over <c>deployment.json</c>.</summary>
    public const string BaseUrlVariable = "BEDOLAGA_API_BASE_URL";

    public Uri BaseUrl { get; }
    public string? ExpectedBotUsername { get; }
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public int MaxAttempts { get; init; } = 3;
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public long MaxResponseBytes { get; init; } = 1024 * 1024;

    private BedolagaOptions(Uri baseUrl, string? expectedBotUsername)
    {
        BaseUrl = baseUrl;
        ExpectedBotUsername = expectedBotUsername;
    }

    /// <summary>Validates an absolute HTTPS base URL. Returns false with a redacted error otherwise.</summary>
    public static bool TryCreate(string? baseUrl, string? expectedBotUsername, out BedolagaOptions? options, out string? error)
    {
        options = null;
        // The value is trimmed before parsing, so spaces around it from the environment or file do
        // not cause a rejection.
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            error = "Base URL is missing or not absolute.";
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "Base URL must use HTTPS.";
            return false;
        }
        // Credentials, a query or a fragment are rejected outright instead of being stripped, so
        // the normalised address below never loses part of what was configured.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "Base URL must not contain credentials, query or fragment.";
            return false;
        }
        if (expectedBotUsername is not null && !BotUsernamePattern().IsMatch(expectedBotUsername))
        {
            error = "Bot username is invalid.";
            return false;
        }
        var normalised = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        options = new BedolagaOptions(normalised, expectedBotUsername);
        error = null;
        return true;
    }

    /// <summary>Resolves the cabinet base URL from the environment (<see cref="BaseUrlVariable"/>),
    /// falling back to the install manifest. Returns null when neither source is configured
    /// – the caller keeps the cabinet hidden.</summary>
    public static BedolagaOptions? FromDeployment(string? environmentValue, string? deploymentJsonPath, out string? error)
    {
        error = null;
        // The environment value is applied first, and ??= below fills it from the file only when
        // it is null.
        string? configured = environmentValue;
        string? botUsername = null;
        // A missing file is not an error and just leaves the environment value, if any, in use.
        if (deploymentJsonPath is not null && File.Exists(deploymentJsonPath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(deploymentJsonPath));
                // New installer key, falling back to the legacy root-URL key for existing installs.
                if (document.RootElement.TryGetProperty("cabinetApiBaseUrl", out var value) && value.ValueKind == JsonValueKind.String
                    || document.RootElement.TryGetProperty("bedolagaApiBaseUrl", out value) && value.ValueKind == JsonValueKind.String)
                    configured ??= value.GetString();
                // The bot name is read only from the file, and it is still checked against the
                // pattern in TryCreate.
                if (document.RootElement.TryGetProperty("telegramBotUsername", out var bot) && bot.ValueKind == JsonValueKind.String)
                    botUsername = bot.GetString();
            }
            catch (JsonException ex)
            {
                error = "deployment.json is not valid JSON: " + ex.Message;
                return null;
            }
        }
        // With nothing configured this returns null and error stays null, which tells "hidden"
        // apart from "misconfigured".
        if (string.IsNullOrWhiteSpace(configured)) return null;
        if (!TryCreate(configured, botUsername, out var options, out error)) return null;
        return options;
    }

    /// <summary>Bot usernames come from deployment.json, which an installer places but the app must
    /// not trust blindly: Telegram's pattern (BotFather) is the upstream guarantee.</summary>
    [GeneratedRegex("^[A-Za-z0-9_]{5,32}$")]
    internal static partial Regex BotUsernamePattern();
}
