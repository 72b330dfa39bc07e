using System;

namespace GarroRo.Core.Services;

/// <summary>
/// Selects a page-host page.
///
/// Lives in the core, not the shell, so a page's action has a navigation
/// target that can be unit-tested.
/// </summary>
public interface INavigationService
{
    AppPage Current { get; }
    /// <summary>Raised on the UI thread.</summary>
    event EventHandler<AppPage> Navigated;
    /// <summary>
    /// Navigated is raised afterwards, on the UI thread.
    /// </summary>
    void Navigate(AppPage page);
}
