/*
 * Passes the eRecept base URL and health-check path to ExternalDataSourceClient, together with
 * EreceptDownloadResult's Success and Failed factories, so the shared download builds this
 * service's result type.
 */
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.Clients;

/// <summary>
/// Downloads the eRecept records of the requested interval with the user's certificate.
/// </summary>
public sealed class EreceptApiClient : IEreceptApiClient
{
    private readonly EreceptApiOptions _options;
    private readonly ExternalDataSourceClient _source;

    public EreceptApiClient(IOptions<EreceptApiOptions> options, ExternalDataSourceClient source)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public Task<EreceptDownloadResult> DownloadDataAsync(
        X509Certificate2 certificate,
        DownloadContext context,
        CancellationToken cancellationToken)
    {
        // The records come from BaseUrl followed by "records", so the one configured BaseUrl
        // serves both the health check and the records request.
        return _source.DownloadAsync(
            _options.BaseUrl,
            _options.HealthCheckPath,
            certificate,
            context,
            EreceptDownloadResult.Success,
            EreceptDownloadResult.Failed,
            cancellationToken);
    }
}
