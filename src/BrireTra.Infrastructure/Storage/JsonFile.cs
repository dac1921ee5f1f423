using System.Text.Json;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// Reads and writes the small JSON files of the local stores.
/// </summary>
internal static class JsonFile
{
    public static T Read<T>(string path, T fallback)
    {
        return File.Exists(path)
            ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? fallback
            : fallback;
    }

    /// <summary>
    /// Writes through a temporary file, so a crash never leaves half a file behind.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, JsonSerializerOptions.Web));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
