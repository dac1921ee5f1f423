using System.Text.Json;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using Microsoft.Extensions.Options;

namespace BrireTra.Application.Synchronization;

/// <summary>
/// Projects the three source results into the one envelope sent to Cybevio.
/// </summary>
public sealed class ExternalDataUploadRequestFactory : IExternalDataUploadRequestFactory
{
    private readonly ClientApplicationOptions _client;

    public ExternalDataUploadRequestFactory(IOptions<ClientApplicationOptions> clientOptions)
    {
        ArgumentNullException.ThrowIfNull(clientOptions);
        _client = clientOptions.Value;
    }

    public ExternalDataUploadRequest Create(
        Guid transferId,
        DateTimeOffset createdAtUtc,
        EreceptDownloadResult erecept,
        EzadankaDownloadResult ezadanka,
        PortalZpDownloadResult portalZp)
    {
        ArgumentNullException.ThrowIfNull(erecept);
        ArgumentNullException.ThrowIfNull(ezadanka);
        ArgumentNullException.ThrowIfNull(portalZp);

        // Portal ZP documents travel as metadata only; their content goes separately after the upload.
        var portalZpRecords = portalZp.Data
            .Select(document => new ExternalDataRecord(
                "portalZpDocument",
                JsonSerializer.SerializeToElement(
                    new
                    {
                        sourceDocumentId = document.SourceDocumentId,
                        insuranceCompany = document.InsuranceCompany,
                        mailboxId = document.MailboxId,
                        messageId = document.MessageId,
                        fileName = document.FileName
                    })))
            .ToArray();

        return new ExternalDataUploadRequest(
            transferId,
            createdAtUtc,
            _client,
            Section(erecept.IsSuccess, erecept.Failure, erecept.Data),
            Section(ezadanka.IsSuccess, ezadanka.Failure, ezadanka.Data),
            Section(portalZp.IsSuccess, portalZp.Failure, portalZpRecords));
    }

    private static ExternalDataSourceSection Section(
        bool isSuccess,
        ExternalServiceFailure? failure,
        IReadOnlyList<ExternalDataRecord> records)
    {
        return isSuccess
            ? new ExternalDataSourceSection(SourceTransferStatus.Success, null, records)
            : new ExternalDataSourceSection(SourceTransferStatus.Failed, ErrorCode(failure), []);
    }

    private static string ErrorCode(ExternalServiceFailure? failure) => failure?.Kind switch
    {
        ServiceFailureKind.AuthenticationFailed => SourceErrorCodes.AuthenticationFailed,
        ServiceFailureKind.Unavailable => SourceErrorCodes.SourceUnavailable,
        ServiceFailureKind.Timeout => SourceErrorCodes.Timeout,
        ServiceFailureKind.RateLimited => SourceErrorCodes.RateLimited,
        ServiceFailureKind.Network or ServiceFailureKind.Dns => SourceErrorCodes.NetworkUnavailable,
        ServiceFailureKind.Tls => SourceErrorCodes.TlsFailed,
        _ => SourceErrorCodes.RequestFailed
    };
}
