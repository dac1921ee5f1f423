/*
 * Defines the immutable outcome of a synchronization run, three factory methods that build it for
 * success, failure and cancellation, and the mapped error record that the failure path reads. Each
 * factory fixes IsSuccess, IsCancelled and ErrorType so they stay consistent with each other and
 * converts CompletedAtUtc to UTC. PortalZpDocumentCount is not a positional parameter, so each
 * factory sets it through its init accessor.
 */
namespace BrireTra.Application.Synchronization;

/// <summary>
/// Immutable result of a complete synchronization operation.
/// </summary>
public sealed record SynchronizationResult(
    bool IsSuccess,
    bool IsCancelled,
    bool IsPartialUpload,
    bool WasQueued,
    Guid TransferId,
    SynchronizationErrorType ErrorType,
    string? UserMessage,
    int EreceptRecordCount,
    int EzadankaRecordCount,
    string? ServerTransferId,
    DateTimeOffset CompletedAtUtc)
{
    /// <summary>
    /// Portal zp documents detected during sync.
    /// </summary>
    public int PortalZpDocumentCount { get; init; }

    /// <summary>
    /// A success always has ErrorType None and WasQueued false. The user message depends only on
    /// isPartialUpload, which picks a fixed partial-upload text when true. serverTransferId is
    /// passed through unchanged and may be null.
    /// </summary>
    public static SynchronizationResult Successful(
        Guid transferId,
        bool isPartialUpload,
        int ereceptRecordCount,
        int ezadankaRecordCount,
        string? serverTransferId,
        DateTimeOffset completedAtUtc,
        int portalZpDocumentCount = 0) =>
        new(
            IsSuccess: true,
            IsCancelled: false,
            IsPartialUpload: isPartialUpload,
            WasQueued: false,
            TransferId: transferId,
            ErrorType: SynchronizationErrorType.None,
            UserMessage: isPartialUpload ? "Dostupná data byla úspěšně odeslána. Jeden ze zdrojů nebyl dostupný." : "Data byla úspěšně odeslána.",
            EreceptRecordCount: ereceptRecordCount,
            EzadankaRecordCount: ezadankaRecordCount,
            ServerTransferId: serverTransferId,
            CompletedAtUtc: completedAtUtc.ToUniversalTime())
        {
            PortalZpDocumentCount = portalZpDocumentCount
        };

    /// <summary>
    /// When wasQueued is true, a fixed text saying the data was downloaded and saved for a later
    /// retry replaces error.UserMessage, but ErrorType still comes from error. ServerTransferId is
    /// always null, and error.IsTransient is not carried into the result.
    /// </summary>
    public static SynchronizationResult Failed(
        Guid transferId,
        MappedSynchronizationError error,
        int ereceptRecordCount,
        int ezadankaRecordCount,
        DateTimeOffset completedAtUtc,
        bool wasQueued = false,
        bool isPartialUpload = false,
        int portalZpDocumentCount = 0) =>
        new(
            IsSuccess: false,
            IsCancelled: false,
            IsPartialUpload: isPartialUpload,
            WasQueued: wasQueued,
            TransferId: transferId,
            ErrorType: error.Type,
            UserMessage: wasQueued
                ? "Data se podařilo stáhnout, ale nepodařilo se je odeslat. Přenos byl bezpečně uložen pro pozdější opakování."
                : error.UserMessage,
            EreceptRecordCount: ereceptRecordCount,
            EzadankaRecordCount: ezadankaRecordCount,
            ServerTransferId: null,
            CompletedAtUtc: completedAtUtc.ToUniversalTime())
        {
            PortalZpDocumentCount = portalZpDocumentCount
        };

    /// <summary>
    /// A cancellation sets IsSuccess false, IsPartialUpload false and ErrorType OperationCancelled,
    /// and keeps the record counts the caller passes in.
    /// </summary>
    public static SynchronizationResult Cancelled(
        Guid transferId,
        int ereceptRecordCount,
        int ezadankaRecordCount,
        DateTimeOffset completedAtUtc,
        int portalZpDocumentCount = 0) =>
        new(
            IsSuccess: false,
            IsCancelled: true,
            IsPartialUpload: false,
            WasQueued: false,
            TransferId: transferId,
            ErrorType: SynchronizationErrorType.OperationCancelled,
            UserMessage: "Operace byla zrušena.",
            EreceptRecordCount: ereceptRecordCount,
            EzadankaRecordCount: ezadankaRecordCount,
            ServerTransferId: null,
            CompletedAtUtc: completedAtUtc.ToUniversalTime())
        {
            PortalZpDocumentCount = portalZpDocumentCount
        };
}

/// <summary>
/// Pairs an error category with the message shown to the user. IsTransient defaults to false.
/// </summary>
public sealed record MappedSynchronizationError(
    SynchronizationErrorType Type,
    string UserMessage,
    bool IsTransient = false);
