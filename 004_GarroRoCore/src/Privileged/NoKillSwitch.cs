namespace GarroRo.Core.Privileged;

/// <summary>
/// No service to own a firewall: the switch is off, its state unknown, and both commands do nothing.
/// </summary>
public sealed class NoKillSwitch : IKillSwitchControl
{
    public bool IsEnabled => false;

    public Task<bool?> IsActiveAsync(CancellationToken cancellationToken) => Task.FromResult<bool?>(null);

    public Task ActivateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task ReleaseAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
