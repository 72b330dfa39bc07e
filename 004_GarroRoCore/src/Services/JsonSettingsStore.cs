using System.Text.Json;

namespace GarroRo.Core.Services;

/// <summary>Settings as a single JSON file.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private string path;
    // The shell reads and writes settings from several places (TUN on/off, RUDIRECT,
    // menu saves). Without this, two Task.Runs interleaved on the File.Exists/ReadAllText
    // pair could read a half-written file.
    private readonly Lock _sync = new();

    public JsonSettingsStore(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Missing, unreadable or malformed JSON, or a literal null, yields defaults instead of an
    /// exception.
    /// </summary>
    public AppSettings Load()
    {
        lock (_sync)
        {
            try
            {
                return !File.Exists(path) ? new AppSettings()
                    : JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
            catch (Exception exception) when (exception is IOException
                or JsonException or UnauthorizedAccessException)
            {
                return new AppSettings();
            }
        }
    }

    /// <summary>
    /// Writes to a temp file and then moves it over the target, so a crash mid-write leaves the old
    /// file intact; the lock keeps Load from racing this.
    /// </summary>
    public void Save(AppSettings settings)
    {
        lock (_sync)
        {
            // The path must include a directory part, or GetDirectoryName returns null.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings));
            File.Move(temp, path, overwrite: true);
        }
    }
}
