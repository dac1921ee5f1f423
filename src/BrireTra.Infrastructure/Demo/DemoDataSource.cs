using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;

namespace BrireTra.Infrastructure.Demo;

/// <summary>
/// Demo mode's eRecept and eŽádanka: one record for each requested source, made from the download
/// context and marked as demo data; no server is called.
/// </summary>
public sealed class DemoDataSource : IEreceptApiClient, IEzadankaApiClient
{
    Task<EreceptDownloadResult> IEreceptApiClient.DownloadDataAsync(
        X509Certificate2 certificate,
        DownloadContext context,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(EreceptDownloadResult.Success([CreateRecord("erecept", context)]));
    }

    Task<EzadankaDownloadResult> IEzadankaApiClient.DownloadDataAsync(
        X509Certificate2 certificate,
        DownloadContext context,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(EzadankaDownloadResult.Success([CreateRecord("ezadanka", context)]));
    }

    private static ExternalDataRecord CreateRecord(string source, DownloadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new ExternalDataRecord(
            source,
            JsonSerializer.SerializeToElement(new
            {
                demo = true,
                transferId = context.TransferId,
                requestedAtUtc = context.RequestedAtUtc
            }));
    }
}
