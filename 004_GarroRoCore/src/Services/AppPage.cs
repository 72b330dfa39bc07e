namespace GarroRo.Core.Services;

/// <summary>The pages of the page host.</summary>
public enum AppPage
{
    Home,
    Servers,
    Subscription,
    Store,
    Balance,
    Devices,
    /// <summary>
    /// The order has no numeric meaning the code relies on here.
    /// </summary>
    Settings,
}
