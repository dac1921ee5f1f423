/*
 * Runs a download authenticated with a client certificate: each call builds its own HttpClient
 * with the certificate, requires a successful health-check GET, then fetches the records and
 * deserializes them as a JSON array. The caller passes factories for success and failure, which
 * lets one method return the result type of whichever source calls it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Models;

namespace BrireTra.Infrastructure.Clients;

/// <summary>
/// The exchange that eRecept and eŽádanka share: a connection check, then the records of the
/// requested interval. Every failure becomes a failed result; only cancellation throws.
/// </summary>
public sealed class ExternalDataSourceClient
{
    private readonly CertificateHttpClientFactory _httpClientFactory;

    public ExternalDataSourceClient(CertificateHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    public async Task<TResult> DownloadAsync<TResult>(
        string baseUrl,
        string healthCheckPath,
        X509Certificate2 certificate,
        DownloadContext context,
        Func<IEnumerable<ExternalDataRecord>, TResult> success,
        Func<ExternalServiceFailure, TResult> failed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(context);
        // The client and its handler are disposed when the call ends, whichever way it ends.
        using var client = _httpClientFactory.Create(certificate);
        try
        {
            // The health response is disposed before the records request is made.
            using (var health = await client.GetAsync(baseUrl + healthCheckPath, cancellationToken))
            {
                if (!health.IsSuccessStatusCode)
                {
                    return failed(ExternalServiceFailure.FromStatusCode((int)health.StatusCode));
                }
            }

            // Each bound that is set becomes name=value, with the value in round-trip "O" format
            // and escaped so that characters such as ':' and '+' survive; with only FromUtc set
            // the query has no "to", and with neither set no "?" is appended.
            var bounds = new[] { ("from", context.FromUtc), ("to", context.ToUtc) }
                .Where(bound => bound.Item2 is not null)
                .Select(bound => $"{bound.Item1}={Uri.EscapeDataString(bound.Item2!.Value.ToString("O"))}");
            var query = string.Join("&", bounds);
            using var response = await client.GetAsync(
                baseUrl + "records" + (query.Length == 0 ? string.Empty : "?" + query),
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return failed(ExternalServiceFailure.FromStatusCode((int)response.StatusCode));
            }

            // A JSON null body gives an empty sequence; a body that is not an array throws and
            // becomes a failed result.
            var records = await response.Content.ReadFromJsonAsync<ExternalDataRecord[]>(cancellationToken);
            return success(records ?? []);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return failed(ExternalServiceFailure.FromException(exception, cancellationToken));
        }
    }
}
