using BrireTra.Application.Options;

namespace BrireTra.Application.Models;

/// <summary>
/// The single envelope sent to Cybevio for one transfer, and stored as is in the retry queue.
/// </summary>
public sealed record ExternalDataUploadRequest(
    Guid TransferId,
    DateTimeOffset CreatedAtUtc,
    ClientApplicationOptions Client,
    ExternalDataSourceSection Erecept,
    ExternalDataSourceSection Ezadanka,
    ExternalDataSourceSection PortalZp);

/// <summary>
/// One source's part of the envelope; a failed source has its error code and no records.
/// </summary>
public sealed record ExternalDataSourceSection(
    SourceTransferStatus Status,
    string? ErrorCode,
    IReadOnlyList<ExternalDataRecord> Records);
