using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// The Cybevio API key in one file in the data folder, protected with DPAPI for the current user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CredentialStore : ICredentialStore
{
    private readonly string _filePath;

    public CredentialStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _filePath = Path.Combine(dataFolder, "apikey.bin");
    }

    public async Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        var protectedKey = await File.ReadAllBytesAsync(_filePath, cancellationToken);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser));
    }

    public async Task SaveApiKeyAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        var protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // The view model waits for this save on the UI thread when the window closes, so the
        // rest of the method must not need that thread.
        await File.WriteAllBytesAsync(_filePath, protectedKey, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteApiKeyAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(_filePath);
        return Task.CompletedTask;
    }
}
