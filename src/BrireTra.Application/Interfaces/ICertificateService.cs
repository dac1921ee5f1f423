using BrireTra.Application.Certificates;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační kontrakt pro práci s certifikáty BrireTra.
///
/// Service načítá metadata z Windows úložiště, umožňuje načíst certifikát
/// podle otisku, volitelně načíst certifikát ze souboru a validovat
/// výsledný certifikát.
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Returns metadata only, so listing does not keep certificates loaded.
    /// </summary>
    Task<IReadOnlyList<CertificateInfo>> GetCertificatesFromStoreAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// The caller owns the returned instance and must dispose it.
    /// </summary>
    Task<SelectedCertificate> LoadCertificateFromStoreAsync(
        string thumbprint,
        CancellationToken cancellationToken);

    /// <summary>
    /// Password may be null for unprotected files; a wrong one surfaces as a load exception with
    /// PasswordInvalid.
    /// </summary>
    Task<SelectedCertificate> LoadCertificateFromFileAsync(
        string filePath,
        string? password,
        CancellationToken cancellationToken);

    CertificateValidationResult ValidateCertificate(
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate);
}
