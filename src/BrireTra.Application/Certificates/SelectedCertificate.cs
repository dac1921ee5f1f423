/*
 * Pairs a loaded X509 certificate with its metadata and the source it came from, and owns that
 * certificate, so disposing the wrapper disposes it. The companion exception carries a structured
 * failure reason for certificate load errors.
 */
using System.Security.Cryptography.X509Certificates;

namespace BrireTra.Application.Certificates;

/// <summary>
/// Vybraný certifikát společně s pracovními metadaty.
///
/// Dispose uvolní načtený certifikát.
/// </summary>
public sealed class SelectedCertificate : IDisposable
{
    public SelectedCertificate(X509Certificate2 certificate, CertificateInfo info, CertificateSource source)
    {
        // A null certificate or null info throws ArgumentNullException before any property is
        // assigned.
        Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        Info = info ?? throw new ArgumentNullException(nameof(info));
        Source = source;
    }

    public X509Certificate2 Certificate { get; }

    public CertificateInfo Info { get; }

    public CertificateSource Source { get; }

    public void Dispose()
    {
        Certificate.Dispose();
    }
}

/// <summary>
/// Strukturovaná chyba načtení certifikátu.
/// </summary>
public sealed class CertificateLoadException : Exception
{
    public CertificateLoadException(
        CertificateValidationFailure failure,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // The structured reason lets a mapper such as MapCertificateLoad classify the error
        // without parsing the message.
        Failure = failure;
    }

    public CertificateValidationFailure Failure { get; }
}
