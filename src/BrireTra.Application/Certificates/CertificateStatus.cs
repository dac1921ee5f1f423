namespace BrireTra.Application.Certificates;

/// <summary>
/// Strukturovaný výsledek neutrální validace certifikátu před odesláním.
/// </summary>
public enum CertificateStatus
{
    /// <summary>
    /// NotSelected is zero, so an unset status means no certificate.
    /// </summary>
    NotSelected = 0,
    Valid = 1,
    Invalid = 2,
    NotYetValid = 3,
    Expired = 4,
    WithoutPrivateKey = 5
}
