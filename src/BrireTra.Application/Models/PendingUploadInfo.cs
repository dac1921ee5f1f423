namespace BrireTra.Application.Models;

/// <summary>
/// Operator-facing summary of one queued upload. Deliberately a slimmer view than
/// <see cref="ExternalDataUploadRequest"/>.
/// </summary>
/// <param name="TransferId">id from the original cycle envelope</param>
/// <param name="CreatedAtUtc">cycle creation timestamp from the original envelope</param>
/// <param name="EnqueuedAtUtc">UTC instant the cycle was queued</param>
/// <param name="EreceptRecordCount">number of erecept rows queued</param>
/// <param name="EzadankaRecordCount">number of ezadanka rows queued</param>
/// <param name="AttemptCount">number of failed retries so far</param>
public sealed record PendingUploadInfo(
    Guid TransferId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset EnqueuedAtUtc,
    int EreceptRecordCount,
    int EzadankaRecordCount,
    int AttemptCount);
