namespace BrireTra.Application.Models;

/// <summary>
/// Result of an e-Recept data request.
/// </summary>
/// <param name="IsSuccess">Whether the request succeeded.</param>
/// <param name="Data">Downloaded records.</param>
/// <param name="Failure">Structured failure details when the request failed.</param>
public sealed record EreceptDownloadResult(
    bool IsSuccess,
    IReadOnlyList<ExternalDataRecord> Data,
    ExternalServiceFailure? Failure)
{
    /// <summary>
    /// Number of records in the result.
    /// </summary>
    public int RecordCount => Data.Count;

    /// <summary>
    /// Creates a successful empty result.
    /// </summary>
    /// <param name="data">Optional records.</param>
    /// <returns>Success result.</returns>
    public static EreceptDownloadResult Success(
        IEnumerable<ExternalDataRecord>? data = null)
    {
        // Copies the records into a new array, so later changes to the caller's sequence do not
        // alter this result. A null sequence yields an empty list, which keeps RecordCount at
        // zero.
        return new EreceptDownloadResult(
            true,
            data?.ToArray() ?? Array.Empty<ExternalDataRecord>(),
            null);
    }

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    /// <param name="failure">Failure details.</param>
    /// <returns>Failure result.</returns>
    public static EreceptDownloadResult Failed(ExternalServiceFailure failure)
    {
        // A failed result always carries no records and a non-null failure; passing null throws
        // ArgumentNullException instead of building a failure without details.
        return new EreceptDownloadResult(
            false,
            Array.Empty<ExternalDataRecord>(),
            failure ?? throw new ArgumentNullException(nameof(failure)));
    }
}
