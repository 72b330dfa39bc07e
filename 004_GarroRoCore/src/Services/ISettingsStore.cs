/*
 * Loads and saves the whole AppSettings object synchronously.
 */
namespace GarroRo.Core.Services;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
