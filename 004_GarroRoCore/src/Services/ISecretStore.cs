/*
 * Declares asynchronous save, read and delete of string secrets by key; a read may return null.
 */
namespace GarroRo.Core.Services;

public interface ISecretStore
{
    Task SaveAsync(string key, string secret, CancellationToken cancellationToken);
    Task<string?> ReadAsync(string key, CancellationToken cancellationToken);
    Task DeleteAsync(string key, CancellationToken cancellationToken);
}
