/*
 * Tracks the current page and announces each change to subscribers through Navigated.
 */
namespace GarroRo.Core.Services;

public sealed class NavigationService : INavigationService
{
    public AppPage Current { get; private set; }
    public event EventHandler<AppPage>? Navigated;

    public void Navigate(AppPage page)
    {
        // Asking for the page already shown changes nothing and raises no event.
        if (page == Current)
            return;

        Current = page;
        Navigated?.Invoke(this, page);
    }
}
