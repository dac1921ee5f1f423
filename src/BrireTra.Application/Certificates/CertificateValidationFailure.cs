namespace BrireTra.Application.Certificates;

/// <summary>
/// Strukturovaný důvod selhání bezpečnostní validace certifikátu.
/// </summary>
public enum CertificateValidationFailure
{
    /// <summary>
    /// Values through Expired match CertificateStatus numerically; PasswordInvalid has no status
    /// counterpart.
    /// </summary>
    None = 0,
    NotSelected = 1,
    Invalid = 2,
    NotYetValid = 3,
    Expired = 4,
    WithoutPrivateKey = 5,
    PasswordInvalid = 6
}
