/*
 * Declares how detailed failures become MappedSynchronizationError values: certificate validation
 * results, certificate load exceptions, and external service failures per system.
 */
using BrireTra.Application.Certificates;
using BrireTra.Application.Models;
using BrireTra.Application.Synchronization;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační mapování detailních důvodů na bezpečné chybové kódy.
/// </summary>
public interface ISynchronizationErrorMapper
{
    MappedSynchronizationError MapCertificate(CertificateValidationResult validationResult);

    MappedSynchronizationError MapCertificateLoad(CertificateLoadException exception);

    MappedSynchronizationError MapService(
        ExternalSystem system,
        ExternalServiceFailure failure);

    /// <summary>
    /// Takes no input and covers errors outside the other three mappings.
    /// </summary>
    MappedSynchronizationError Unexpected();
}
