using GarroRo.Core.Services;

namespace GarroRo.Core.Privileged;

/// <summary>
/// The kill switch the service owns. The policy is the saved <see cref="AppSettings.KillSwitchEnabled"/>;
/// whether it is armed is asked of the service each time.
/// </summary>
public sealed class ServiceKillSwitch(IPrivilegedService service, ISettingsStore settings, string? appPath)
    : IKillSwitchControl
{
    public bool IsEnabled => settings.Load().KillSwitchEnabled;

    public async Task<bool?> IsActiveAsync(CancellationToken cancellationToken)
        => (await service.GetStatusAsync(cancellationToken))?.KillSwitchActive;

    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        if (IsEnabled)
            await service.SetKillSwitchAsync(true, appPath ?? string.Empty, cancellationToken);
    }

    /// <summary>
    /// Without a service nothing can be armed, so there is nothing to release: returns without
    /// asking, because a disconnect always calls this.
    /// </summary>
    public async Task ReleaseAsync(CancellationToken cancellationToken)
    {
        if (await service.GetStatusAsync(cancellationToken) is not null)
            await service.SetKillSwitchAsync(false, appPath ?? string.Empty, cancellationToken);
    }
}
