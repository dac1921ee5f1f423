/*
 * Checks how synchronization failures become error types and how whole runs behave, all through
 * public results. The error mapper is fed service and certificate failures, and the test reads
 * back the type, the transient flag and the user message. The request factory turns per-source
 * download results into one request, with a status and payload per source. SynchronizeAsync runs
 * over a FakeServices whose download results the test arranges, then the test compares the
 * returned result with what FakeServices recorded as uploaded, registered or watermarked. Each
 * test builds its own FakeServices and certificate, so only the static Timeout value is shared.
 */
using BrireTra.Application.Certificates;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using BrireTra.Application.Synchronization;
using Microsoft.Extensions.Options;

namespace BrireTra.Tests;

public sealed class SynchronizationTests
{
    /// <summary>
    /// One failure value reused wherever a source's download must fail; the factory test expects it
    /// to surface as SourceErrorCodes.Timeout.
    /// </summary>
    private static readonly ExternalServiceFailure Timeout = new(ServiceFailureKind.Timeout);

    /// <summary>
    /// The result depends on both system and kind: a rate limit on Ezadanka becomes the transient
    /// EzadankaUnavailable, DNS becomes the system-independent NetworkUnavailable, and Unknown on
    /// Cybevio becomes a non-transient upload failure.
    /// </summary>
    [Theory]
    [InlineData(ExternalSystem.Erecept, ServiceFailureKind.AuthenticationFailed, SynchronizationErrorType.EreceptAuthenticationFailed, false)]
    [InlineData(ExternalSystem.Cybevio, ServiceFailureKind.ApiKeyInvalid, SynchronizationErrorType.CybevioApiKeyInvalid, false)]
    [InlineData(ExternalSystem.Ezadanka, ServiceFailureKind.RateLimited, SynchronizationErrorType.EzadankaUnavailable, true)]
    [InlineData(ExternalSystem.PortalZp, ServiceFailureKind.Dns, SynchronizationErrorType.NetworkUnavailable, true)]
    [InlineData(ExternalSystem.Erecept, ServiceFailureKind.Cancelled, SynchronizationErrorType.OperationCancelled, false)]
    [InlineData(ExternalSystem.PortalZp, ServiceFailureKind.BadRequest, SynchronizationErrorType.PortalZpRequestFailed, false)]
    [InlineData(ExternalSystem.Cybevio, ServiceFailureKind.Unknown, SynchronizationErrorType.CybevioUploadFailed, false)]
    public void MapperMapsServiceFailuresByName(ExternalSystem system, ServiceFailureKind kind, SynchronizationErrorType expected, bool transient)
    {
        var error = new SynchronizationErrorMapper().MapService(system, new ExternalServiceFailure(kind));

        // The tuple checks type and transient flag in one assertion, so a mismatch shows both
        // values.
        Assert.Equal((expected, transient), (error.Type, error.IsTransient));
        // Every mapped case must also carry non-blank text for the user.
        Assert.False(string.IsNullOrWhiteSpace(error.UserMessage));
    }

    /// <summary>
    /// The same failure kind must map identically whether it arrives as a load exception or as an
    /// invalid validation result; NotYetValid maps to the generic CertificateInvalid.
    /// </summary>
    [Theory]
    [InlineData(CertificateValidationFailure.NotYetValid, SynchronizationErrorType.CertificateInvalid)]
    [InlineData(CertificateValidationFailure.Expired, SynchronizationErrorType.CertificateExpired)]
    [InlineData(CertificateValidationFailure.WithoutPrivateKey, SynchronizationErrorType.CertificateWithoutPrivateKey)]
    [InlineData(CertificateValidationFailure.PasswordInvalid, SynchronizationErrorType.CertificatePasswordInvalid)]
    public void MapperMapsCertificateFailuresByName(CertificateValidationFailure failure, SynchronizationErrorType expected)
    {
        var mapper = new SynchronizationErrorMapper();

        // The message argument is arbitrary; only the failure kind is expected to decide the type.
        Assert.Equal(expected, mapper.MapCertificateLoad(new CertificateLoadException(failure, "x")).Type);
        Assert.Equal(expected, mapper.MapCertificate(CertificateValidationResult.Invalid(CertificateStatus.Invalid, failure)).Type);
    }

    [Fact]
    public void FactoryMarksFailedSourceAndKeepsDocumentContentOut()
    {
        var factory = new ExternalDataUploadRequestFactory(Options.Create(new ClientApplicationOptions()));
        // The first argument is the document id, made from the mailbox and message path plus the
        // file name; the last is the file bytes that must not reach the payload.
        var document = new PortalZpDocument("201/BOX/M1/a.pdf", "201", "BOX", "M1", "a.pdf", [1, 2, 3]);

        var request = factory.Create(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            EreceptDownloadResult.Success([FakeServices.Record("prescription")]),
            EzadankaDownloadResult.Failed(Timeout),
            PortalZpDownloadResult.Success([document]));

        // A failed source stays in the request with status Failed, the timeout error code and zero
        // records, rather than being left out.
        Assert.Equal((SourceTransferStatus.Failed, SourceErrorCodes.Timeout, 0), (request.Ezadanka.Status, request.Ezadanka.ErrorCode, request.Ezadanka.Records.Count));
        Assert.Equal(SourceTransferStatus.Success, request.Erecept.Status);
        // The document is referenced by its id only; the missing content property shows the bytes
        // are not serialized.
        var payload = request.PortalZp.Records.Single().Payload;
        Assert.Equal("201/BOX/M1/a.pdf", payload.GetProperty("sourceDocumentId").GetString());
        Assert.False(payload.TryGetProperty("content", out _));
    }

    [Fact]
    public async Task MissingCertificateOrKeyFailsBeforeAnyDownload()
    {
        var fakes = new FakeServices();
        using var certificate = FakeServices.CreateCertificate();

        // Checks run in order: without a certificate the key is never examined, and with a
        // certificate a whitespace-only key is reported as an invalid Cybevio key.
        var noCertificate = await fakes.CreateService().SynchronizeAsync(new(null, "key"), null, CancellationToken.None);
        var noKey = await fakes.CreateService().SynchronizeAsync(new(certificate, " "), null, CancellationToken.None);

        Assert.Equal(SynchronizationErrorType.CertificateNotSelected, noCertificate.ErrorType);
        Assert.Equal(SynchronizationErrorType.CybevioApiKeyInvalid, noKey.ErrorType);
        Assert.Empty(fakes.Uploaded);
    }

    /// <summary>
    /// Rows: with partial upload allowed and only Ezadanka failing, one partial request is sent;
    /// with it disallowed, the Ezadanka error ends the run; if Erecept fails too, nothing is left
    /// and EreceptUnavailable is reported despite the permission.
    /// </summary>
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public async Task FailedSourceUploadsPartiallyOnlyWhenAllowedAndSomethingIsLeft(bool allowPartialUpload, bool everySourceFails, bool uploaded)
    {
        var fakes = new FakeServices { Ezadanka = EzadankaDownloadResult.Failed(Timeout) };
        if (everySourceFails)
        {
            fakes.Erecept = EreceptDownloadResult.Failed(Timeout);
        }

        using var certificate = FakeServices.CreateCertificate();

        var result = await fakes.CreateService(allowPartialUpload).SynchronizeAsync(new(certificate, "key"), null, CancellationToken.None);

        // In these cases success and the partial flag always agree.
        Assert.Equal((uploaded, uploaded), (result.IsSuccess, result.IsPartialUpload));
        Assert.Equal(uploaded ? 1 : 0, fakes.Uploaded.Count);
        Assert.Equal(
            uploaded ? SynchronizationErrorType.None : everySourceFails ? SynchronizationErrorType.EreceptUnavailable : SynchronizationErrorType.EzadankaUnavailable,
            result.ErrorType);
    }

    [Fact]
    public async Task PortalZpSkipsRegisteredDocumentsAndMessagesUnderWatermark()
    {
        var watermark = DateTimeOffset.UtcNow.AddDays(-1);
        var fakes = new FakeServices();
        // This message is an hour older than the mailbox watermark, so its attachment is skipped.
        fakes.Messages.Add(new PortalZpMessageInfo("old", "", "", ["old.pdf"], watermark.AddHours(-1)));
        // Newer than the watermark; of its two files, sent.pdf is already registered below, so
        // only fresh.pdf should go out.
        fakes.Messages.Add(new PortalZpMessageInfo("new", "", "", ["sent.pdf", "fresh.pdf"], watermark.AddHours(1)));
        // The watermark key is the mailbox path, and the registry ids extend it with message id
        // and file name.
        fakes.Watermarks["PILOT/BOX"] = watermark;
        fakes.Registry.Add("PILOT/BOX/new/sent.pdf");
        using var certificate = FakeServices.CreateCertificate();

        var result = await fakes.CreateService(portalZpEnabled: true).SynchronizeAsync(new(certificate, "key"), null, CancellationToken.None);

        // Expected outcome: one document counted and uploaded, its id added to the registry so a
        // later run skips it, and the watermark moved up to the newest message's time.
        Assert.Equal(1, result.PortalZpDocumentCount);
        Assert.Equal(["PILOT/BOX/new/fresh.pdf"], fakes.UploadedDocuments);
        Assert.Contains("PILOT/BOX/new/fresh.pdf", fakes.Registry);
        Assert.Equal(watermark.AddHours(1), fakes.Watermarks["PILOT/BOX"]);
    }

    [Fact]
    public async Task CancellationEndsRunWithCountsSoFar()
    {
        using var cancellation = new CancellationTokenSource();
        // Cancellation fires from inside the Ezadanka download, after Erecept has finished, so the
        // result keeps Erecept's one record and nothing is uploaded.
        var fakes = new FakeServices { OnEzadanka = cancellation.Cancel };
        using var certificate = FakeServices.CreateCertificate();

        var result = await fakes.CreateService().SynchronizeAsync(new(certificate, "key"), null, cancellation.Token);

        Assert.True(result.IsCancelled);
        Assert.Equal(1, result.EreceptRecordCount);
        Assert.Empty(fakes.Uploaded);
    }
}
