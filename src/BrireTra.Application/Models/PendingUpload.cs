namespace BrireTra.Application.Models;

/// <summary>
/// One entry in the upload retry queue: the original <paramref name="Request"/>
/// envelope together with retry metadata.
/// </summary>
/// <param name="Request">verbatim envelope that was originally sent to the server</param>
/// <param name="EnqueuedAtUtc">UTC instant the cycle was queued</param>
/// <param name="AttemptCount">number of failed retries so far</param>
/// <param name="LastErrorCode">error code from the most recent failed attempt, or <c>null</c> if the entry has not been retried yet</param>
public sealed record PendingUpload(
    ExternalDataUploadRequest Request,
    DateTimeOffset EnqueuedAtUtc,
    int AttemptCount,
    string? LastErrorCode);
