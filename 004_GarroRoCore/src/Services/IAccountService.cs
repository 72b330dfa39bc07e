using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>
/// The entry node for the account flow.
///
/// The UI never sees an HTTP client, a URL or a token; everything above this
/// interface works only with <see cref="SessionSnapshot"/>.
/// </summary>
public interface IAccountService
{
    /// <summary>One probe of the stored session. Never throws for auth failures.</summary>
    Task<SessionSnapshot> GetSessionAsync(CancellationToken cancellationToken);
}
