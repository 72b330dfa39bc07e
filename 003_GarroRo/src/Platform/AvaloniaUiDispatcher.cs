/*
 * Runs an action at once when already on the Avalonia UI thread, and otherwise queues it there.
 */
namespace GarroRo.Platform;

using System;

public sealed class AvaloniaUiDispatcher : GarroRo.Core.Services.IUiDispatcher
{
    public void Post(Action action)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) action();
        else Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }
}
