/*
 * Describes one navigation entry whose page, title and icon key are fixed in the constructor,
 * while only the toolkit-generated IsActive property changes and notifies bound views.
 */
using GarroRo.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarroRo.Core.ViewModels;

// Пункт навигации: страница, заголовок и ключ иконки.
public sealed partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(AppPage page, string title, string iconKey)
    {
        Page = page;
        Title = title;
        IconKey = iconKey;
    }

    public AppPage Page { get; }

    public string Title { get; }

    public string IconKey { get; }

    // Подсветка активного пункта.
    [ObservableProperty]
    private bool _isActive;
}
