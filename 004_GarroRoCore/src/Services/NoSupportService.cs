using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>Before the cabinet session is configured there is no ticket channel.</summary>
public sealed class NoSupportService : ISupportService
{
    /// <summary>
    /// A null URI means there is no support link to show; this never throws.
    /// </summary>
    public Task<Uri?> GetSupportUriAsync(CancellationToken cancellationToken)
        => Task.FromResult<Uri?>(null);

    public Uri? CabinetUri => null;
}
