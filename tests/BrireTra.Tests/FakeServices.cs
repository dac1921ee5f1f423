/*
 * One object implements every service interface that SynchronizationService takes, plus IProgress,
 * so CreateService can pass `this` into each of those constructor slots. Download results, the
 * upload outcome and the PortalZp message list are settable properties that tests swap before a
 * run. Uploads, registry entries, watermarks and progress reports collect in public collections
 * that tests read afterwards. Members a run is not meant to reach throw NotSupportedException.
 * Static helpers also build records, pending uploads and self-signed certificates for the other
 * test classes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using BrireTra.Application.Synchronization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BrireTra.Tests;

/// <summary>
/// In-memory fakes of the services a synchronization run calls, recording what reached them.
/// </summary>
internal sealed class FakeServices :
    ICertificateService, IUserSettingsStore, IEreceptApiClient, IEzadankaApiClient, IPortalZpApiClient,
    IPortalZpUploadRegistry, IPortalZpSynchronizationStateStore, ICybevioApiClient, IBatchUploadClient, IUploadQueue,
    IProgress<SynchronizationProgress>
{
    /// <summary>
    /// The default is a success with one prescription record.
    /// </summary>
    public EreceptDownloadResult Erecept { get; set; } = EreceptDownloadResult.Success([Record("prescription")]);
    /// <summary>
    /// Two records against eRecept's one, so the two source counts differ in a result.
    /// </summary>
    public EzadankaDownloadResult Ezadanka { get; set; } = EzadankaDownloadResult.Success([Record("request"), Record("request")]);
    /// <summary>
    /// Picks the outcome per request, for example failing only one transfer id. UploadAsync calls
    /// it after adding the request to Uploaded, so failed attempts are listed too.
    /// </summary>
    public Func<ExternalDataUploadRequest, CybevioUploadResult> Upload { get; set; } = _ => CybevioUploadResult.Successful("server-1");
    /// <summary>
    /// Read by both GetMessagesAsync and DownloadAttachmentsAsync. Attachments are found with
    /// Single on the message Id, so each requested id must be present exactly once.
    /// </summary>
    public List<PortalZpMessageInfo> Messages { get; } = [];
    public HashSet<string> Registry { get; } = [];
    /// <summary>
    /// Keyed as "insuranceCompany/mailboxId", the same key format GetWatermarkAsync and
    /// SetWatermarkAsync build.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Watermarks { get; } = [];
    public List<ExternalDataUploadRequest> Uploaded { get; } = [];
    public List<string> UploadedDocuments { get; } = [];
    public List<SynchronizationProgress> Progress { get; } = [];
    /// <summary>
    /// Runs at the start of the eZadanka download, before the token check. A test can cancel its
    /// token here and the download then throws OperationCanceledException.
    /// </summary>
    public Action? OnEzadanka { get; set; }

    /// <summary>
    /// The payload is a JSON object whose only property is the type, so Record("request") carries
    /// {"type":"request"}.
    /// </summary>
    public static ExternalDataRecord Record(string type) => new(type, JsonSerializer.SerializeToElement(new { type }));

    /// <summary>
    /// Arguments are positional and follow the SynchronizationService constructor order. The error
    /// mapper and the request factory are real, and the factory gets default client options.
    /// UsePilot is always true, while partial upload and PortalZp are off unless asked for.
    /// </summary>
    public SynchronizationService CreateService(bool allowPartialUpload = false, bool portalZpEnabled = false) => new(
        this, new SynchronizationErrorMapper(), this, this, this, this, this, this,
        new ExternalDataUploadRequestFactory(Options.Create(new ClientApplicationOptions())),
        this, this, this,
        Options.Create(new SynchronizationOptions { AllowPartialUpload = allowPartialUpload }),
        Options.Create(new PortalZpOptions { Enabled = portalZpEnabled, UsePilot = true }),
        Options.Create(new DemoModeOptions()),
        NullLogger<SynchronizationService>.Instance);

    /// <summary>
    /// One section object with one prescription record fills all three sources, so each source
    /// counts one record. The last two arguments start at 0 and null, and InfrastructureTests
    /// expects an attempt count of 1 after one failed retry.
    /// </summary>
    public static PendingUpload Pending(Guid transferId)
    {
        var section = new ExternalDataSourceSection(SourceTransferStatus.Success, null, [Record("prescription")]);
        return new PendingUpload(
            new ExternalDataUploadRequest(transferId, DateTimeOffset.UtcNow, new ClientApplicationOptions(), section, section, section),
            DateTimeOffset.UtcNow,
            0,
            null);
    }

    /// <summary>
    /// Each call makes a new P-256 key and certificate, so the result is unknown to the stub
    /// server. It is valid from two days ago until notAfter, or 30 days ahead; a past notAfter
    /// gives an expired certificate. The store and pfx tests check that the returned certificate
    /// still has its private key after the local key is disposed.
    /// </summary>
    public static X509Certificate2 CreateCertificate(DateTimeOffset? notAfter = null)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=BrireTra Test", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-2), notAfter ?? now.AddDays(30));
    }

    /// <summary>
    /// Always valid, so certificate checks never stop a run that uses these fakes.
    /// </summary>
    public CertificateValidationResult ValidateCertificate(X509Certificate2 certificate) => CertificateValidationResult.Valid();
    public Task<IReadOnlyList<CertificateInfo>> GetCertificatesFromStoreAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<SelectedCertificate> LoadCertificateFromStoreAsync(string thumbprint, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<SelectedCertificate> LoadCertificateFromFileAsync(string filePath, string? password, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>
    /// A fresh default object each call, so no last successful transfer time is ever stored. Save
    /// throws.
    /// </summary>
    public UserSettings Load() => new();
    public void Save(UserSettings settings) => throw new NotSupportedException();

    /// <summary>
    /// Explicit implementations are needed because both clients declare DownloadDataAsync with the
    /// same parameters but different return types.
    /// </summary>
    Task<EreceptDownloadResult> IEreceptApiClient.DownloadDataAsync(X509Certificate2 certificate, DownloadContext context, CancellationToken cancellationToken)
        => Task.FromResult(Erecept);

    Task<EzadankaDownloadResult> IEzadankaApiClient.DownloadDataAsync(X509Certificate2 certificate, DownloadContext context, CancellationToken cancellationToken)
    {
        OnEzadanka?.Invoke();
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Ezadanka);
    }

    /// <summary>
    /// One mailbox whatever the certificate or insurer.
    /// </summary>
    public Task<IReadOnlyList<PortalZpMailboxInfo>> GetMailboxesAsync(X509Certificate2 certificate, string insuranceCompany, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PortalZpMailboxInfo>>([new PortalZpMailboxInfo("BOX", "SCHRANKA", "1", "1")]);

    /// <summary>
    /// The same list for every mailbox and every call; onlyNewMessages is ignored.
    /// </summary>
    public Task<IReadOnlyList<PortalZpMessageInfo>> GetMessagesAsync(X509Certificate2 certificate, string insuranceCompany, string mailboxId, bool onlyNewMessages, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PortalZpMessageInfo>>(Messages);

    /// <summary>
    /// Each attachment name gets the two-byte content 1, 2.
    /// </summary>
    public Task<IReadOnlyList<PortalZpAttachmentInfo>> DownloadAttachmentsAsync(X509Certificate2 certificate, string insuranceCompany, string messageId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PortalZpAttachmentInfo>>(
            Messages.Single(message => message.Id == messageId).AttachmentNames.Select(name => new PortalZpAttachmentInfo(name, [1, 2])).ToArray());

    public Task<bool> ContainsAsync(string sourceDocumentId, CancellationToken cancellationToken) => Task.FromResult(Registry.Contains(sourceDocumentId));
    /// <summary>
    /// HashSet.Add's bool is wrapped and returned as a plain Task. A duplicate id adds nothing.
    /// </summary>
    public Task MarkUploadedAsync(string sourceDocumentId, CancellationToken cancellationToken) => Task.FromResult(Registry.Add(sourceDocumentId));

    /// <summary>
    /// A key never set gives null.
    /// </summary>
    public Task<DateTimeOffset?> GetWatermarkAsync(string insuranceCompany, string mailboxId, CancellationToken cancellationToken)
        => Task.FromResult<DateTimeOffset?>(Watermarks.TryGetValue($"{insuranceCompany}/{mailboxId}", out var value) ? value : null);

    public Task SetWatermarkAsync(string insuranceCompany, string mailboxId, DateTimeOffset watermarkUtc, CancellationToken cancellationToken)
    {
        Watermarks[$"{insuranceCompany}/{mailboxId}"] = watermarkUtc;
        return Task.CompletedTask;
    }

    public Task<CybevioUploadResult> UploadAsync(ExternalDataUploadRequest request, string apiKey, CancellationToken cancellationToken)
    {
        Uploaded.Add(request);
        return Task.FromResult(Upload(request));
    }

    /// <summary>
    /// Always succeeds; only the source document id is recorded.
    /// </summary>
    public Task<PortalZpDocumentUploadResult> UploadPortalZpDocumentAsync(PortalZpDocument document, string cybevioKey, CancellationToken cancellationToken)
    {
        UploadedDocuments.Add(document.SourceDocumentId);
        return Task.FromResult(PortalZpDocumentUploadResult.Successful(false, "pdf"));
    }

    /// <summary>
    /// Batch file uploads always succeed and are not recorded.
    /// </summary>
    public Task<bool> UploadAsync(string fileName, byte[] content, string apiKey, CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>
    /// Discards the upload; nothing is kept here to read back.
    /// </summary>
    public Task EnqueueAsync(PendingUpload upload, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<IReadOnlyList<PendingUploadInfo>> GetPendingAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task RetryPendingAsync(string apiKey, CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>
    /// Appends in call order, so Progress[^1] is the last report.
    /// </summary>
    public void Report(SynchronizationProgress value) => Progress.Add(value);
}
