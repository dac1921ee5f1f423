namespace BrireTra.Application.Models;

/// <summary>
/// Context supplied to an external-system downloader.
/// </summary>
/// <param name="TransferId">Unique transfer identifier.</param>
/// <param name="RequestedAtUtc">UTC timestamp of the transfer start.</param>
/// <param name="FromUtc">Optional source interval start.</param>
/// <param name="ToUtc">Optional source interval end.</param>
public sealed record DownloadContext(
    Guid TransferId,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? ToUtc = null);
