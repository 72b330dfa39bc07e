using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Services;

/// <summary>Which bundled document.</summary>
public enum AboutDocument
{
    License,
    Notices,
}

/// <summary>
/// The license documents shipped with the app.
/// </summary>
public interface IAboutDocuments
{
    /// <returns>The text, or null when the document is missing.</returns>
    Task<string?> ReadAsync(AboutDocument document, CancellationToken cancellationToken);
}
