/*
 * Wraps the real CybevioApiClient and decides per method, from DemoModeOptions, whether to forward
 * the call or to wait SimulatedDelayMilliseconds and return a fixed success. Envelope and batch
 * uploads follow MockCybevioUpload, while document uploads follow MockPortalZpUpload when it is
 * set and MockCybevioUpload when it is null.
 */
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using BrireTra.Infrastructure.Clients;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.Demo;

/// <summary>
/// Demo mode's mocked upload: what is mocked succeeds after the simulated delay without calling
/// Cybevio; what is not mocked goes to the real client.
/// </summary>
public sealed class MockCybevioApiClient : ICybevioApiClient, IBatchUploadClient
{
    private readonly CybevioApiClient _realClient;
    private readonly DemoModeOptions _options;

    public MockCybevioApiClient(CybevioApiClient realClient, IOptions<DemoModeOptions> options)
    {
        _realClient = realClient ?? throw new ArgumentNullException(nameof(realClient));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<CybevioUploadResult> UploadAsync(
        ExternalDataUploadRequest request,
        string apiKey,
        CancellationToken cancellationToken)
    {
        if (!_options.MockCybevioUpload)
        {
            return await _realClient.UploadAsync(request, apiKey, cancellationToken);
        }

        // The delay honours cancellation, so cancelling here throws instead of returning a failed
        // result.
        await Task.Delay(_options.SimulatedDelayMilliseconds, cancellationToken);
        // The "N" format gives 32 hex digits with no hyphens after the "mock-" prefix.
        return CybevioUploadResult.Successful($"mock-{request.TransferId:N}");
    }

    public async Task<PortalZpDocumentUploadResult> UploadPortalZpDocumentAsync(
        PortalZpDocument document,
        string cybevioKey,
        CancellationToken cancellationToken)
    {
        // When MockCybevioUpload is true and MockPortalZpUpload is false, documents still go to
        // the real client while envelopes are mocked.
        if (!(_options.MockPortalZpUpload ?? _options.MockCybevioUpload))
        {
            return await _realClient.UploadPortalZpDocumentAsync(document, cybevioKey, cancellationToken);
        }

        await Task.Delay(_options.SimulatedDelayMilliseconds, cancellationToken);
        // The document type comes from the file extension, so "Report.PDF" gives "pdf" and a name
        // with no extension gives an empty string; duplicate is always false.
        return PortalZpDocumentUploadResult.Successful(false, Path.GetExtension(document.FileName).TrimStart('.').ToLowerInvariant());
    }

    public async Task<bool> UploadAsync(string fileName, byte[] content, string apiKey, CancellationToken cancellationToken)
    {
        if (!_options.MockCybevioUpload)
        {
            return await _realClient.UploadAsync(fileName, content, apiKey, cancellationToken);
        }

        await Task.Delay(_options.SimulatedDelayMilliseconds, cancellationToken);
        return true;
    }
}
