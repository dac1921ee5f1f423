using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Options;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.Clients;

/// <summary>
/// Creates the HTTP clients of the external services, with the synchronization's request timeout.
/// </summary>
public sealed class CertificateHttpClientFactory
{
    private readonly TimeSpan _timeout;

    public CertificateHttpClientFactory(IOptions<SynchronizationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _timeout = TimeSpan.FromSeconds(options.Value.RequestTimeoutSeconds);
    }

    /// <summary>
    /// A new handler per call, since the certificate comes with the call; disposing the client
    /// leaves the certificate to its owner.
    /// </summary>
    public HttpClient Create(X509Certificate2? certificate)
    {
        var handler = new HttpClientHandler();
        if (certificate is not null)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(certificate);
        }

        return new HttpClient(handler) { Timeout = _timeout };
    }
}
