/*
 * Holds one ping-measurement choice: the method and its display texts are fixed at construction,
 * and only the selection flag can change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

/// <summary>Один способ измерения пинга серверов.</summary>
public sealed partial class PingOptionViewModel : ObservableObject
{
    public PingOptionViewModel(PingMethod method, string title, string hint)
    {
        Method = method;
        Title = title;
        Hint = hint;
    }

    public PingMethod Method { get; }

    /// <summary>Название способа.</summary>
    public string Title { get; }

    /// <summary>Короткая подсказка к способу.</summary>
    public string Hint { get; }

    /// <summary>
    /// The toolkit generates an observable IsSelected property from this field, so bound views
    /// update when it changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
