namespace BrireTra.Application.Certificates;

/// <summary>
/// Zdroj vybraného certifikátu v uživatelském rozhraní.
/// </summary>
public enum CertificateSource
{
    /// <summary>
    /// Files need a password when loading, while store certificates are loaded by thumbprint.
    /// </summary>
    WindowsStore = 0,
    File = 1
}
