/*
 * Sends one GET to the configured URL over a client that carries the certificate, and returns the
 * success flag, the numeric status code and the raw body text, whatever the status turns out to
 * be.
 */
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Options;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.Clients;

/// <summary>
/// Asks the VZP B2B gateway about the presented certificate; a connection failure propagates.
/// </summary>
public sealed class VzpB2bApiClient : IVzpB2bApiClient
{
    private readonly VzpB2bApiOptions _options;
    private readonly CertificateHttpClientFactory _httpClientFactory;

    public VzpB2bApiClient(IOptions<VzpB2bApiOptions> options, CertificateHttpClientFactory httpClientFactory)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    public async Task<VzpB2bCertificateStatusResult> GetCertificateStatusAsync(
        X509Certificate2 certificate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using var client = _httpClientFactory.Create(certificate);
        // Nothing is caught here, unlike in ExternalDataSourceClient, so a timeout also reaches
        // the caller as an exception.
        using var response = await client.GetAsync(_options.Url, cancellationToken);
        // The body is read for error statuses too, so a non-success result still carries the
        // server's text.
        return new VzpB2bCertificateStatusResult(
            response.IsSuccessStatusCode,
            (int)response.StatusCode,
            await response.Content.ReadAsStringAsync(cancellationToken));
    }
}
