/*
 * Forwards text to the window's system clipboard, and does nothing when the top level has no
 * clipboard.
 */
namespace GarroRo.Platform;

using Avalonia.Input.Platform;

public sealed class AvaloniaClipboardService(Avalonia.Controls.TopLevel topLevel) : GarroRo.Core.Services.IClipboardService
{
    public async System.Threading.Tasks.Task SetTextAsync(string text)
    {
        if (topLevel.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
    }
}
