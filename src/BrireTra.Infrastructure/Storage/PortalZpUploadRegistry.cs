/*
 * Records each sent document identifier in a JSON set that is reread on every call, so membership
 * follows the file as last written.
 */
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// The identifiers of the Portál ZP documents already sent, in one JSON file.
/// </summary>
public sealed class PortalZpUploadRegistry : IPortalZpUploadRegistry
{
    private readonly string _filePath;

    public PortalZpUploadRegistry(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
    }

    public Task<bool> ContainsAsync(string sourceDocumentId, CancellationToken cancellationToken)
    {
        // A missing file reads as an empty set, so every identifier counts as not yet sent.
        return Task.FromResult(JsonFile.Read(_filePath, new HashSet<string>()).Contains(sourceDocumentId));
    }

    public Task MarkUploadedAsync(string sourceDocumentId, CancellationToken cancellationToken)
    {
        var uploaded = JsonFile.Read(_filePath, new HashSet<string>());
        // Add returns false for an identifier already present, so the file is rewritten only when
        // a new identifier arrives.
        if (uploaded.Add(sourceDocumentId))
        {
            JsonFile.Write(_filePath, uploaded);
        }

        return Task.CompletedTask;
    }
}
