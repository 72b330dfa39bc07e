/*
 * Holds settings in a field only, so saves are lost when the process exits.
 */
namespace GarroRo.Core.Services;

public sealed class InMemorySettingsStore : ISettingsStore
{
    private AppSettings _settings = new();

    public AppSettings Load() => _settings;

    public void Save(AppSettings settings) => _settings = settings;
}
