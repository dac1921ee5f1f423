namespace BrireTra.Application.Interfaces;

/// <summary>
/// Registr již nahraných dokumentů Portálu ZP.
///
/// Hledá se podle původního identifikátoru dokumentu ze zdroje.
/// </summary>
public interface IPortalZpUploadRegistry
{
    /// <summary>
    /// Checked before upload so already sent documents are skipped.
    /// </summary>
    Task<bool> ContainsAsync(string sourceDocumentId, CancellationToken cancellationToken);

    /// <summary>
    /// Call only after a successful upload, or the document will never be retried.
    /// </summary>
    Task MarkUploadedAsync(string sourceDocumentId, CancellationToken cancellationToken);
}
