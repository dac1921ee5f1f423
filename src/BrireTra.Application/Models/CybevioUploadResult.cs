namespace BrireTra.Application.Models;

/// <summary>
/// Result of one upload of the transfer envelope to Cybevio.
/// </summary>
public sealed record CybevioUploadResult(
    bool IsSuccess,
    string? ServerTransferId,
    ExternalServiceFailure? Failure)
{
    public static CybevioUploadResult Successful(string serverTransferId)
    {
        return new CybevioUploadResult(true, serverTransferId, null);
    }

    /// <summary>
    /// Rejects a null failure so every failed result can be mapped to an error code.
    /// </summary>
    public static CybevioUploadResult Failed(ExternalServiceFailure failure)
    {
        return new CybevioUploadResult(false, null, failure ?? throw new ArgumentNullException(nameof(failure)));
    }
}
