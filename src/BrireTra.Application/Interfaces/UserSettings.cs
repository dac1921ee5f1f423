/*
 * Immutable local user settings. The defaults are no prior transfer, folder batch upload off with
 * an empty path, and Portal ZP synchronization on.
 */
using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační kontrakt pro lokální uživatelské nastavení.
/// </summary>
public sealed record UserSettings
{
    public DateTimeOffset? LastSuccessfulTransferUtc { get; init; }

    public bool UploadBatchesFromFolder { get; init; }

    public string BatchUploadFolder { get; init; } = string.Empty;

    public bool SynchronizePortalZpDocuments { get; init; } = true;
}
