namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační kontrakt pro bezpečné uložení a obnovu API klíče.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null means no key has been stored yet.
    /// </summary>
    Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default);

    Task SaveApiKeyAsync(string apiKey, CancellationToken cancellationToken = default);

    Task DeleteApiKeyAsync(CancellationToken cancellationToken = default);
}
