using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// <see cref="ISupportService"/> over the cabinet's support config: the operator's https support
/// page, else a Telegram chat with the support account. The cabinet itself lives at the
/// configured base address.
/// </summary>
public sealed class BedolagaSupportService : ISupportService
{
    private IBedolagaCabinetApi _api;

    public BedolagaSupportService(IBedolagaCabinetApi api, BedolagaOptions options)
    {
        _api = api;
        CabinetUri = options.BaseUrl;
    }

    public Uri? CabinetUri { get; }

    /// <summary>
    /// Null when the operator configured neither a support page nor a support account.
    /// </summary>
    public async Task<Uri?> GetSupportUriAsync(CancellationToken cancellationToken)
    {
        var config = await _api.GetSupportConfigAsync(cancellationToken).ConfigureAwait(false);
        if (Uri.TryCreate(config.SupportUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
            return url;
        return string.IsNullOrWhiteSpace(config.SupportUsername)
            ? null
            : new Uri("https://t.me/" + Uri.EscapeDataString(config.SupportUsername.Trim().TrimStart('@')));
    }
}
