namespace BrireTra.Application.Models;

/// <summary>
/// Result of a Portal ZP electronic-delivery download.
/// </summary>
public sealed record PortalZpDownloadResult(
    bool IsSuccess,
    IReadOnlyList<PortalZpDocument> Data,
    ExternalServiceFailure? Failure)
{
    /// <summary>
    /// Number of downloaded documents.
    /// </summary>
    public int RecordCount => Data.Count;

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static PortalZpDownloadResult Success(
        IEnumerable<PortalZpDocument>? data = null)
    {
        // Snapshots the documents into an array; a null sequence gives an empty list and
        // RecordCount zero.
        return new PortalZpDownloadResult(
            true,
            data?.ToArray() ?? Array.Empty<PortalZpDocument>(),
            null);
    }

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static PortalZpDownloadResult Failed(ExternalServiceFailure failure)
    {
        // Failure always means no documents and non-null details; a null failure throws
        // ArgumentNullException.
        return new PortalZpDownloadResult(
            false,
            Array.Empty<PortalZpDocument>(),
            failure ?? throw new ArgumentNullException(nameof(failure)));
    }
}
