/*
 * Keeps one watermark per insurer and mailbox in a JSON dictionary. The dictionary is read from
 * disk again on every call, and on a set it is written back whole through JsonFile.Write. Nothing
 * is cached, so each call sees the file as it was last written. Both methods do their work
 * synchronously and return completed tasks.
 */
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// The Portál ZP watermark of each mailbox, keyed by insurer and mailbox, in one JSON file.
/// </summary>
public sealed class PortalZpSynchronizationStateStore : IPortalZpSynchronizationStateStore
{
    private readonly string _filePath;

    public PortalZpSynchronizationStateStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
    }

    public Task<DateTimeOffset?> GetWatermarkAsync(string insuranceCompany, string mailboxId, CancellationToken cancellationToken)
    {
        var watermarks = JsonFile.Read(_filePath, new Dictionary<string, DateTimeOffset>());
        // A missing file or an unknown key gives null.
        return Task.FromResult<DateTimeOffset?>(
            watermarks.TryGetValue(Key(insuranceCompany, mailboxId), out var watermark) ? watermark : null);
    }

    public Task SetWatermarkAsync(string insuranceCompany, string mailboxId, DateTimeOffset watermarkUtc, CancellationToken cancellationToken)
    {
        var watermarks = JsonFile.Read(_filePath, new Dictionary<string, DateTimeOffset>());
        // Setting a watermark replaces any earlier value for the same pair.
        watermarks[Key(insuranceCompany, mailboxId)] = watermarkUtc;
        JsonFile.Write(_filePath, watermarks);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Insurer "111" and mailbox "inbox" give the key "111/inbox".
    /// </summary>
    private static string Key(string insuranceCompany, string mailboxId) => $"{insuranceCompany}/{mailboxId}";
}
