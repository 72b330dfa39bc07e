using System.Text.Json;

namespace GarroRo.Core.Updates;

public static class UpdateJson
{
    /// <summary>
    /// Web defaults (camelCase, case-insensitive) for manifests, requests, acknowledgements and
    /// results; a missing or null non-nullable member throws JsonException instead of leaving a
    /// null behind.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Writes a temp file beside the target and moves it over, so a reader polling the file never
    /// sees it half-written.
    /// </summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        // The path must include a directory part, or GetDirectoryName returns null.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
