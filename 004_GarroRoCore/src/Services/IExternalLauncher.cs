using System;
using System.Threading.Tasks;

namespace GarroRo.Core.Services;

/// <summary>
/// Opens a URI in the default system browser. The payment link is user-driven
/// navigation to an external platform, never part of this app's request auth.
/// </summary>
public interface IExternalLauncher
{
    /// <returns>False when the system cannot display the resource.</returns>
    Task<bool> OpenAsync(Uri uri);
}
