using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační kontrakt pro jednotnou finální projekci externích dat.
///
/// Orchestrace eReceptu, e-Žádanky a Portálu ZP předává tři aplikační výsledky,
/// které tato továrna promítne do společného požadavku pro Cybevioa.
/// </summary>
public interface IExternalDataUploadRequestFactory
{
    /// <summary>
    /// All three source results are required, so a source that failed still contributes its result
    /// to the single request.
    /// </summary>
    ExternalDataUploadRequest Create(
        Guid transferId,
        DateTimeOffset createdAtUtc,
        EreceptDownloadResult erecept,
        EzadankaDownloadResult ezadanka,
        PortalZpDownloadResult portalZp);
}
