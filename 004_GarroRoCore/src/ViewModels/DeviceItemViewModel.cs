/*
 * Wraps one authorized-device record for a list card, deriving display text from it and holding
 * two observable flags for an inline delete flow.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;

namespace GarroRo.Core.ViewModels;

/// <summary>Карточка в списке авторизованных устройств.</summary>
public sealed partial class DeviceItemViewModel : ObservableObject
{
	public DeviceItemViewModel(DeviceInfo device)
	{
		Device = device;
	}

	public DeviceInfo Device { get; }

	public string Name => Device.Name;

	/// <summary>Вторая строка: платформа · последний вход … (если известны).</summary>
	public string Details
	{
		get
		{
			var lastSeen = Device.LastSeen is { } date
				? DisplayFormat.Format(Strings.DeviceLastSeen, DisplayFormat.Date(date))
				: null;
			// Null or empty parts are dropped, so a device with only a platform shows it without a
			// dangling separator, and one with neither shows an empty string.
			return string.Join(" · ", new[] { Device.Platform, lastSeen }
				.Where(s => !string.IsNullOrEmpty(s)));
		}
	}

	public bool IsThisComputer => Device.IsThisComputer;

	public string ThisComputerText => Strings.DeviceThisComputer;

	/// <summary>Текст подтверждения кнопки удаления, прямо в карточке.</summary>
	public string ConfirmText => IsThisComputer
		? Strings.DeviceDeleteThisConfirm
		: DisplayFormat.Format(Strings.DeviceDeleteConfirm, Name);

	/// <summary>
	/// The toolkit generates an IsConfirmingDelete property that raises change notifications.
	/// </summary>
	[ObservableProperty]
	private bool _isConfirmingDelete;

	[ObservableProperty]
	private bool _isDeleting;
}
