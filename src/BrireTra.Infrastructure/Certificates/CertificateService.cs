/*
 * Reads certificates from the current user's personal store or from a PKCS#12 file, and grades
 * each one by private key, validity dates and chain trust. Every listed or loaded certificate goes
 * through CreateInfo, which calls GetStatus, so the status shown in a list is worked out the same
 * way as ValidateCertificate's answer. The async methods do all their work synchronously and
 * return completed tasks, and none of them reads its cancellation token. Listing disposes each
 * certificate once its info is taken, while loading passes the certificate it keeps into the
 * returned SelectedCertificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Certificates;

/// <summary>
/// Lists and loads certificates from the current user's personal store or a PKCS#12 file, and
/// validates them before use.
/// </summary>
public sealed class CertificateService : ICertificateService
{
    public Task<IReadOnlyList<CertificateInfo>> GetCertificatesFromStoreAsync(CancellationToken cancellationToken)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly makes a missing store throw when it is opened, instead of creating an
        // empty one.
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var infos = new List<CertificateInfo>();
        foreach (var certificate in store.Certificates)
        {
            // CreateInfo copies only strings, dates, a flag and a status out of the certificate,
            // so disposing it right after the call leaves the collected info usable.
            using (certificate)
            {
                infos.Add(CreateInfo(certificate));
            }
        }

        return Task.FromResult<IReadOnlyList<CertificateInfo>>(infos);
    }

    public Task<SelectedCertificate> LoadCertificateFromStoreAsync(string thumbprint, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        // validOnly is false so expired or untrusted certificates are still found; GetStatus
        // judges them later.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (found.Count == 0)
        {
            // A missing thumbprint is reported with the NotSelected failure kind, not a separate
            // not-found kind.
            throw new CertificateLoadException(CertificateValidationFailure.NotSelected, "Certifikát nebyl v úložišti nalezen.");
        }

        var certificate = found[0];
        // Only the first match is kept and handed to the caller; any further matches are disposed
        // here.
        foreach (var other in found.Skip(1))
        {
            other.Dispose();
        }

        return Task.FromResult(new SelectedCertificate(certificate, CreateInfo(certificate), CertificateSource.WindowsStore));
    }

    public Task<SelectedCertificate> LoadCertificateFromFileAsync(string filePath, string? password, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        X509Certificate2 certificate;
        try
        {
            // Any CryptographicException, whether from a wrong password or from an unreadable file
            // body, is reported as PasswordInvalid; other exceptions, such as for a missing file,
            // propagate unchanged.
            certificate = X509CertificateLoader.LoadPkcs12FromFile(filePath, password);
        }
        catch (CryptographicException exception)
        {
            throw new CertificateLoadException(
                CertificateValidationFailure.PasswordInvalid,
                "Soubor certifikátu nelze otevřít zadaným heslem.",
                exception);
        }

        return Task.FromResult(new SelectedCertificate(certificate, CreateInfo(certificate), CertificateSource.File));
    }

    public CertificateValidationResult ValidateCertificate(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Invalid and any status not listed fall to the default arm and give an Invalid result.
        return GetStatus(certificate) switch
        {
            CertificateStatus.Valid => CertificateValidationResult.Valid(),
            CertificateStatus.WithoutPrivateKey => CertificateValidationResult.Invalid(CertificateStatus.WithoutPrivateKey, CertificateValidationFailure.WithoutPrivateKey),
            CertificateStatus.NotYetValid => CertificateValidationResult.Invalid(CertificateStatus.NotYetValid, CertificateValidationFailure.NotYetValid),
            CertificateStatus.Expired => CertificateValidationResult.Invalid(CertificateStatus.Expired, CertificateValidationFailure.Expired),
            _ => CertificateValidationResult.Invalid(CertificateStatus.Invalid, CertificateValidationFailure.Invalid)
        };
    }

    private static CertificateInfo CreateInfo(X509Certificate2 certificate)
    {
        // When the simple name comes back empty or whitespace, the full Subject is used as the
        // display name instead.
        var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        return new CertificateInfo(
            certificate.Thumbprint,
            certificate.Subject,
            string.IsNullOrWhiteSpace(name) ? certificate.Subject : name,
            new DateTimeOffset(certificate.NotBefore),
            new DateTimeOffset(certificate.NotAfter),
            certificate.HasPrivateKey,
            GetStatus(certificate));
    }

    /// <summary>
    /// The chain is built without a revocation check, so no network is needed.
    /// </summary>
    private static CertificateStatus GetStatus(X509Certificate2 certificate)
    {
        // The checks run in a fixed order and return at the first hit, so a certificate with no
        // private key is reported as WithoutPrivateKey even if it has also expired.
        var now = DateTime.Now;
        if (!certificate.HasPrivateKey)
        {
            return CertificateStatus.WithoutPrivateKey;
        }

        if (now < certificate.NotBefore)
        {
            return CertificateStatus.NotYetValid;
        }

        if (now > certificate.NotAfter)
        {
            return CertificateStatus.Expired;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Build returns true only when a chain to a trusted root is formed under this policy, with
        // revocation ignored.
        var isTrusted = chain.Build(certificate);
        foreach (var element in chain.ChainElements)
        {
            // Disposes each element's certificate once the trust answer is known, before the chain
            // itself is disposed.
            element.Certificate.Dispose();
        }

        return isTrusted ? CertificateStatus.Valid : CertificateStatus.Invalid;
    }
}
