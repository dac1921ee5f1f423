/*
 * Holds the outcome of certificate validation. The two factories keep the fields consistent: Valid
 * pairs true with Valid status and no failure, and Invalid always sets IsValid to false.
 */
namespace BrireTra.Application.Certificates;

/// <summary>
/// Výsledek validace certifikátu před synchronizací.
/// </summary>
public sealed record CertificateValidationResult(
    bool IsValid,
    CertificateStatus Status,
    CertificateValidationFailure Failure)
{
    public static CertificateValidationResult Valid()
    {
        return new CertificateValidationResult(
            true,
            CertificateStatus.Valid,
            CertificateValidationFailure.None);
    }

    /// <summary>
    /// Status and failure are stored as given, and nothing checks that they agree.
    /// </summary>
    public static CertificateValidationResult Invalid(
        CertificateStatus status,
        CertificateValidationFailure failure)
    {
        return new CertificateValidationResult(false, status, failure);
    }
}
