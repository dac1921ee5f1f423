using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Kontrakt pro stažení dat z e-Žádanky.
///
/// Aplikace předává vybraný certifikát, kontext stahování a token pro zrušení.
/// </summary>
public interface IEzadankaApiClient
{
    /// <summary>
    /// The certificate stays owned by the caller; cancellation is forwarded to the download.
    /// </summary>
    Task<EzadankaDownloadResult> DownloadDataAsync(
        X509Certificate2 certificate,
        DownloadContext context,
        CancellationToken cancellationToken);
}
