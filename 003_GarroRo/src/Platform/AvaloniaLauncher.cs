/*
 * Opens a URI with the platform launcher only if it is absolute and uses https. Any other URI
 * yields false without launching anything.
 */
namespace GarroRo.Platform;

using System;

public sealed class AvaloniaLauncher(Avalonia.Controls.TopLevel topLevel) : GarroRo.Core.Services.IExternalLauncher
{
    public System.Threading.Tasks.Task<bool> OpenAsync(Uri uri) =>
        uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps
            ? topLevel.Launcher.LaunchUriAsync(uri)
            : System.Threading.Tasks.Task.FromResult(false);
}
