/*
 * Gives an optional support address, fetched asynchronously, and an optional cabinet address.
 */
namespace GarroRo.Core.Services;

public interface ISupportService
{
    Task<Uri?> GetSupportUriAsync(CancellationToken cancellationToken);
    Uri? CabinetUri { get; }
}
