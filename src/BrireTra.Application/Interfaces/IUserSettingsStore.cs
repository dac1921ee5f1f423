namespace BrireTra.Application.Interfaces;

/// <summary>
/// Представляет файл настроек текущего пользователя.
/// </summary>
public interface IUserSettingsStore
{
    /// <summary>
    /// Загружает настройки пользователя.
    /// </summary>
    UserSettings Load();

    /// <summary>
    /// Сохраняет настройки пользователя.
    /// </summary>
    void Save(UserSettings settings);
}
