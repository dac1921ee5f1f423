using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrireTra.Application.Synchronization;

/// <summary>
/// One transfer: validates the inputs, downloads the three sources, uploads them to Cybevio in one
/// request, then sends the Portál ZP documents and the batch files.
/// </summary>
public sealed class SynchronizationService : ISynchronizationService
{
    private const string SentBatchFolderName = "odeslano";

    private readonly ICertificateService _certificateService;
    private readonly ISynchronizationErrorMapper _errorMapper;
    private readonly IUserSettingsStore _userSettingsStore;
    private readonly IEreceptApiClient _ereceptApiClient;
    private readonly IEzadankaApiClient _ezadankaApiClient;
    private readonly IPortalZpApiClient _portalZpApiClient;
    private readonly IPortalZpUploadRegistry _portalZpUploadRegistry;
    private readonly IPortalZpSynchronizationStateStore _portalZpStateStore;
    private readonly IExternalDataUploadRequestFactory _requestFactory;
    private readonly ICybevioApiClient _cybevioApiClient;
    private readonly IBatchUploadClient _batchUploadClient;
    private readonly IUploadQueue _uploadQueue;
    private readonly SynchronizationOptions _options;
    private readonly PortalZpOptions _portalZpOptions;
    private readonly DemoModeOptions _demoOptions;
    private readonly ILogger<SynchronizationService> _logger;

    public SynchronizationService(
        ICertificateService certificateService,
        ISynchronizationErrorMapper errorMapper,
        IUserSettingsStore userSettingsStore,
        IEreceptApiClient ereceptApiClient,
        IEzadankaApiClient ezadankaApiClient,
        IPortalZpApiClient portalZpApiClient,
        IPortalZpUploadRegistry portalZpUploadRegistry,
        IPortalZpSynchronizationStateStore portalZpStateStore,
        IExternalDataUploadRequestFactory requestFactory,
        ICybevioApiClient cybevioApiClient,
        IBatchUploadClient batchUploadClient,
        IUploadQueue uploadQueue,
        IOptions<SynchronizationOptions> options,
        IOptions<PortalZpOptions> portalZpOptions,
        IOptions<DemoModeOptions> demoOptions,
        ILogger<SynchronizationService> logger)
    {
        _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
        _errorMapper = errorMapper ?? throw new ArgumentNullException(nameof(errorMapper));
        _userSettingsStore = userSettingsStore ?? throw new ArgumentNullException(nameof(userSettingsStore));
        _ereceptApiClient = ereceptApiClient ?? throw new ArgumentNullException(nameof(ereceptApiClient));
        _ezadankaApiClient = ezadankaApiClient ?? throw new ArgumentNullException(nameof(ezadankaApiClient));
        _portalZpApiClient = portalZpApiClient ?? throw new ArgumentNullException(nameof(portalZpApiClient));
        _portalZpUploadRegistry = portalZpUploadRegistry ?? throw new ArgumentNullException(nameof(portalZpUploadRegistry));
        _portalZpStateStore = portalZpStateStore ?? throw new ArgumentNullException(nameof(portalZpStateStore));
        _requestFactory = requestFactory ?? throw new ArgumentNullException(nameof(requestFactory));
        _cybevioApiClient = cybevioApiClient ?? throw new ArgumentNullException(nameof(cybevioApiClient));
        _batchUploadClient = batchUploadClient ?? throw new ArgumentNullException(nameof(batchUploadClient));
        _uploadQueue = uploadQueue ?? throw new ArgumentNullException(nameof(uploadQueue));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _portalZpOptions = portalZpOptions?.Value ?? throw new ArgumentNullException(nameof(portalZpOptions));
        _demoOptions = demoOptions?.Value ?? throw new ArgumentNullException(nameof(demoOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<SynchronizationResult> SynchronizeAsync(
        SynchronizationRequest request,
        IProgress<SynchronizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var transferId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        EreceptDownloadResult? erecept = null;
        EzadankaDownloadResult? ezadanka = null;
        PortalZpDownloadResult? portalZp = null;

        SynchronizationResult Fail(MappedSynchronizationError error, bool wasQueued = false)
        {
            progress?.Report(new(SynchronizationStep.Failed, 100, wasQueued ? "Přenos byl uložen pro pozdější odeslání." : error.UserMessage));
            return SynchronizationResult.Failed(
                transferId,
                error,
                erecept?.RecordCount ?? 0,
                ezadanka?.RecordCount ?? 0,
                DateTimeOffset.UtcNow,
                wasQueued,
                portalZpDocumentCount: portalZp?.RecordCount ?? 0);
        }

        try
        {
            progress?.Report(new(SynchronizationStep.Starting, 0, "Spouštím přenos…"));
            progress?.Report(new(SynchronizationStep.ValidatingCertificate, 5, "Ověřuji certifikát…"));
            if (request.Certificate is not { } certificate)
            {
                return Fail(_errorMapper.MapCertificate(
                    CertificateValidationResult.Invalid(CertificateStatus.NotSelected, CertificateValidationFailure.NotSelected)));
            }

            var validation = _certificateService.ValidateCertificate(certificate);
            if (!validation.IsValid)
            {
                return Fail(_errorMapper.MapCertificate(validation));
            }

            progress?.Report(new(SynchronizationStep.ValidatingApiKey, 10, "Ověřuji Cybevio API klíč…"));
            if (string.IsNullOrWhiteSpace(request.ApiKey))
            {
                return Fail(_errorMapper.MapService(ExternalSystem.Cybevio, new ExternalServiceFailure(ServiceFailureKind.ApiKeyInvalid)));
            }

            var settings = _userSettingsStore.Load();
            var context = new DownloadContext(transferId, now, settings.LastSuccessfulTransferUtc, now);

            progress?.Report(new(SynchronizationStep.DownloadingErecept, 20, "Stahuji data z eReceptu…"));
            erecept = await _ereceptApiClient.DownloadDataAsync(certificate, context, cancellationToken);
            progress?.Report(new(SynchronizationStep.DownloadingEzadanka, 35, "Stahuji data z eŽádanky…"));
            ezadanka = await _ezadankaApiClient.DownloadDataAsync(certificate, context, cancellationToken);
            progress?.Report(new(SynchronizationStep.DownloadingPortalZp, 50, "Stahuji dokumenty z Portálu ZP…"));
            var newestMessages = new Dictionary<(string InsuranceCompany, string MailboxId), DateTimeOffset>();
            var portalZpEnabled = _portalZpOptions.Enabled && settings.SynchronizePortalZpDocuments;
            portalZp = portalZpEnabled
                ? await DownloadPortalZpAsync(certificate, newestMessages, cancellationToken)
                : PortalZpDownloadResult.Success();

            var failures = new (ExternalSystem System, ExternalServiceFailure? Failure)[]
                {
                    (ExternalSystem.Erecept, erecept.Failure),
                    (ExternalSystem.Ezadanka, ezadanka.Failure),
                    (ExternalSystem.PortalZp, portalZp.Failure)
                }
                .Where(source => source.Failure is not null)
                .ToArray();
            // Every source failed: the two always asked, and Portál ZP when it was asked too.
            if (failures.Length == (portalZpEnabled ? 3 : 2) || (failures.Length > 0 && !_options.AllowPartialUpload))
            {
                return Fail(_errorMapper.MapService(failures[0].System, failures[0].Failure!));
            }

            progress?.Report(new(SynchronizationStep.PreparingUpload, 65, "Připravuji data k odeslání…"));
            var uploadRequest = _requestFactory.Create(transferId, now, erecept, ezadanka, portalZp);

            progress?.Report(new(SynchronizationStep.UploadingToCybevio, 75, "Odesílám data do Cybevia…"));
            var upload = await _cybevioApiClient.UploadAsync(uploadRequest, request.ApiKey, cancellationToken);
            if (!upload.IsSuccess)
            {
                var error = _errorMapper.MapService(ExternalSystem.Cybevio, upload.Failure!);
                if (!_options.QueueFailedUploads || !error.IsTransient)
                {
                    return Fail(error);
                }

                progress?.Report(new(SynchronizationStep.QueueingUpload, 90, "Ukládám přenos pro pozdější odeslání…"));
                await _uploadQueue.EnqueueAsync(new PendingUpload(uploadRequest, DateTimeOffset.UtcNow, 0, null), cancellationToken);
                return Fail(error, wasQueued: true);
            }

            await UploadPortalZpDocumentsAsync(portalZp.Data, newestMessages, request.ApiKey, cancellationToken);
            await UploadBatchFilesAsync(settings, request.ApiKey, cancellationToken);

            progress?.Report(new(SynchronizationStep.Completed, 100, "Přenos byl dokončen."));
            // The completion time is the end of the downloaded interval, so the next transfer
            // starts exactly where this one ended.
            return SynchronizationResult.Successful(
                transferId,
                failures.Length > 0,
                erecept.RecordCount,
                ezadanka.RecordCount,
                upload.ServerTransferId,
                now,
                portalZp.RecordCount);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            progress?.Report(new(SynchronizationStep.Cancelled, 100, "Operace byla zrušena."));
            return SynchronizationResult.Cancelled(
                transferId,
                erecept?.RecordCount ?? 0,
                ezadanka?.RecordCount ?? 0,
                DateTimeOffset.UtcNow,
                portalZp?.RecordCount ?? 0);
        }
        catch (Exception exception)
        {
            _logger.LogError("Synchronization failed. ExceptionType {ExceptionType}", exception.GetType().FullName);
            return Fail(_errorMapper.Unexpected());
        }
    }

    /// <summary>
    /// Collects the attachments of the messages newer than each mailbox's watermark that the
    /// registry does not hold yet, and the newest message time per mailbox.
    /// </summary>
    private async Task<PortalZpDownloadResult> DownloadPortalZpAsync(
        X509Certificate2 certificate,
        Dictionary<(string InsuranceCompany, string MailboxId), DateTimeOffset> newestMessages,
        CancellationToken cancellationToken)
    {
        var insuranceCompanies = _portalZpOptions.UsePilot
            ? ["PILOT"]
            : _portalZpOptions.InsuranceCompanies.Distinct(StringComparer.Ordinal).ToArray();
        var documents = new List<PortalZpDocument>();
        try
        {
            foreach (var insuranceCompany in insuranceCompanies)
            {
                foreach (var mailbox in await _portalZpApiClient.GetMailboxesAsync(certificate, insuranceCompany, cancellationToken))
                {
                    var watermark = await _portalZpStateStore.GetWatermarkAsync(insuranceCompany, mailbox.Id, cancellationToken);
                    var messages = await _portalZpApiClient.GetMessagesAsync(
                        certificate, insuranceCompany, mailbox.Id, _portalZpOptions.OnlyNewMessages, cancellationToken);
                    foreach (var message in messages.Where(message => watermark is null || !(message.UploadedAtUtc <= watermark)))
                    {
                        if (message.UploadedAtUtc is { } uploadedAtUtc
                            && (!newestMessages.TryGetValue((insuranceCompany, mailbox.Id), out var newest) || uploadedAtUtc > newest))
                        {
                            newestMessages[(insuranceCompany, mailbox.Id)] = uploadedAtUtc;
                        }

                        var attachments = await _portalZpApiClient.DownloadAttachmentsAsync(
                            certificate, insuranceCompany, message.Id, cancellationToken);
                        foreach (var attachment in attachments)
                        {
                            var sourceDocumentId = $"{insuranceCompany}/{mailbox.Id}/{message.Id}/{attachment.Name}";
                            if (!await _portalZpUploadRegistry.ContainsAsync(sourceDocumentId, cancellationToken))
                            {
                                documents.Add(new PortalZpDocument(
                                    sourceDocumentId, insuranceCompany, mailbox.Id, message.Id, attachment.Name, attachment.Content));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            newestMessages.Clear();
            return PortalZpDownloadResult.Failed(ExternalServiceFailure.FromException(exception, cancellationToken));
        }

        return PortalZpDownloadResult.Success(documents);
    }

    /// <summary>
    /// A document that went through (a duplicate too) is registered; a mailbox's watermark moves
    /// only when all of its documents went through, so a failed one is sent again next time. A mocked
    /// upload sent nothing, so it registers nothing and moves no watermark.
    /// </summary>
    private async Task UploadPortalZpDocumentsAsync(
        IReadOnlyList<PortalZpDocument> documents,
        Dictionary<(string InsuranceCompany, string MailboxId), DateTimeOffset> newestMessages,
        string apiKey,
        CancellationToken cancellationToken)
    {
        var mocked = _demoOptions.MockPortalZpUpload ?? _demoOptions.MockCybevioUpload;
        var incompleteMailboxes = new HashSet<(string, string)>();
        foreach (var document in documents)
        {
            var result = await _cybevioApiClient.UploadPortalZpDocumentAsync(document, apiKey, cancellationToken);
            if (!result.IsSuccess)
            {
                incompleteMailboxes.Add((document.InsuranceCompany, document.MailboxId));
            }
            else if (!mocked)
            {
                await _portalZpUploadRegistry.MarkUploadedAsync(document.SourceDocumentId, cancellationToken);
            }
        }

        if (mocked)
        {
            return;
        }

        foreach (var (mailbox, newest) in newestMessages.Where(pair => !incompleteMailboxes.Contains(pair.Key)))
        {
            await _portalZpStateStore.SetWatermarkAsync(mailbox.InsuranceCompany, mailbox.MailboxId, newest, cancellationToken);
        }
    }

    /// <summary>
    /// Each file directly in the batch folder is uploaded; a sent one moves into the sent subfolder,
    /// unless the upload was mocked.
    /// </summary>
    private async Task UploadBatchFilesAsync(UserSettings settings, string apiKey, CancellationToken cancellationToken)
    {
        if (!settings.UploadBatchesFromFolder || !Directory.Exists(settings.BatchUploadFolder))
        {
            return;
        }

        var sentFolder = Path.Combine(settings.BatchUploadFolder, SentBatchFolderName);
        foreach (var filePath in Directory.GetFiles(settings.BatchUploadFolder))
        {
            var fileName = Path.GetFileName(filePath);
            var content = await File.ReadAllBytesAsync(filePath, cancellationToken);
            if (await _batchUploadClient.UploadAsync(fileName, content, apiKey, cancellationToken) && !_demoOptions.MockCybevioUpload)
            {
                Directory.CreateDirectory(sentFolder);
                File.Move(filePath, Path.Combine(sentFolder, fileName), overwrite: true);
            }
        }
    }
}
