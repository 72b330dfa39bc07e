using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarroRo.Core.ViewModels;

// Базовый класс viewmodel'я каждой страницы (MVVM).
public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(AppPage page)
    {
        Page = page;
    }

    /// <summary>
    /// Fixed at construction; identifies which page this view model serves.
    /// </summary>
    public AppPage Page { get; }

    // Вызывается при активации страницы — переопределяйте при необходимости обновления данных.
    public virtual void OnActivated()
    {
    }
}

// Заглушка страницы, чей функционал появится в следующих этапах. Содержит только текст.
public sealed class PlaceholderPageViewModel : PageViewModel
{
    public PlaceholderPageViewModel(AppPage page, string title, string plannedStage)
        : base(page)
    {
        Title = title;
        // Formatted once here, so StageText keeps the text from construction even if the localized
        // strings change later.
        StageText = DisplayFormat.Format(Strings.PagePlannedFormat, plannedStage);
    }

    public string Title { get; }

    /// <summary>
    /// Read from Strings on every get rather than stored, unlike Title and StageText.
    /// </summary>
    public string Heading => Strings.PageInDevelopment;

    public string StageText { get; }
}
