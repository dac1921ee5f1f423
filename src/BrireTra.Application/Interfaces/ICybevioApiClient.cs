/*
 * Declares two uploads to Cybevioa: the combined external-data request and a single Portal ZP
 * document. Each takes a key and returns a result record.
 */
using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Kontrakt pro odeslání externích dat do Cybevioa.
/// </summary>
public interface ICybevioApiClient
{
    Task<CybevioUploadResult> UploadAsync(
        ExternalDataUploadRequest request,
        string apiKey,
        CancellationToken cancellationToken);

    Task<PortalZpDocumentUploadResult> UploadPortalZpDocumentAsync(
        PortalZpDocument document,
        string cybevioKey,
        CancellationToken cancellationToken);
}
