namespace BrireTra.Application.Certificates;

/// <summary>
/// Bezpečné metadata certifikátu používaná aplikací.
///
/// Obsahuje pouze identifikační a platnostní informace.
/// </summary>
public sealed record CertificateInfo(
    string Thumbprint,
    string Subject,
    string DisplayName,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool HasPrivateKey,
    CertificateStatus Status);
