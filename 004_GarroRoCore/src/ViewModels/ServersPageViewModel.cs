using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>
/// Страница «Серверы»: та же модель обзора (<see cref="DashboardViewModel"/>),
/// показанная как отдельная страница со своим заголовком.
/// </summary>
public sealed class ServersPageViewModel(DashboardViewModel dashboard) : PageViewModel(AppPage.Servers)
{
    /// <summary>Общая с обзором модель представления.</summary>
    public DashboardViewModel Dashboard { get; } = dashboard;

    /// <summary>
    /// The page has only its own title. Location data and state come from the shared dashboard
    /// instance, so changes show on both screens.
    /// </summary>
    public string Title => Strings.NavServers;
}
