/*
 * Loads and saves the user's settings as one JSON file. Loading returns a new default UserSettings
 * when the file is missing or holds JSON null.
 */
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// The user's settings in settings.json in the program's data folder.
/// </summary>
public sealed class UserSettingsStore : IUserSettingsStore
{
    private readonly string _filePath;

    public UserSettingsStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _filePath = Path.Combine(dataFolder, "settings.json");
    }

    public UserSettings Load() => JsonFile.Read(_filePath, new UserSettings());

    public void Save(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The settings are written through a temporary file that then replaces settings.json.
        JsonFile.Write(_filePath, settings);
    }
}
