/*
 * Backs a WPF window that lets the user pick a client certificate, keep a Cybevio API key, run a
 * synchronization, check the certificate against the VZP B2B gateway, retry queued uploads, and
 * browse Portal ZP mailboxes to save message attachments. Every long operation sets IsBusy,
 * installs its own CancellationTokenSource in _operationCancellation, and in its finally block
 * clears that field only if it still holds its own source. If Dispose ran in the meantime, the
 * same finally block disposes the certificate. Changes to the remembered key are persisted by a
 * single background worker driven by a version counter. That worker, the explicit key save and the
 * dispose-time flush share one semaphore. Call InitializeAsync after construction to load the
 * saved key, the last transfer time and the pending upload count.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrireTra.App.Commands;
using BrireTra.App.Services;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using BrireTra.Application.Synchronization;

namespace BrireTra.App.ViewModels;

/// <summary>
/// Exposes read-only display properties and commands to bindings. Every command's can-execute check
/// reads IsBusy, so the IsBusy setter is the main place where command states are refreshed.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each brush is built once and frozen by CreateBrush, so all instances share the same
    /// immutable objects. The first four colour the certificate status; the last four colour the
    /// result panel.
    /// </summary>
    private static readonly Brush NeutralBrush = CreateBrush("#667085");
    private static readonly Brush SuccessBrush = CreateBrush("#17A673");
    private static readonly Brush WarningBrush = CreateBrush("#B7791F");
    private static readonly Brush ErrorBrush = CreateBrush("#D92D20");
    private static readonly Brush SuccessBackgroundBrush = CreateBrush("#ECFDF3");
    private static readonly Brush SuccessBorderBrush = CreateBrush("#ABEFC6");
    private static readonly Brush ErrorBackgroundBrush = CreateBrush("#FEF3F2");
    private static readonly Brush ErrorBorderBrush = CreateBrush("#FECDCA");

    private readonly ICertificatePicker _certificatePicker;
    private readonly ICredentialStore _credentialStore;
    private readonly ISynchronizationService _synchronizationService;
    private readonly IVzpB2bApiClient _vzpB2bApiClient;
    private readonly IPortalZpApiClient _portalZpApiClient;
    private readonly IPortalZpAttachmentSaver _portalZpAttachmentSaver;
    private readonly ISynchronizationErrorMapper _errorMapper;
    private readonly IUploadQueue _uploadQueue;
    private readonly IDiagnosticsFolderService _diagnosticsFolderService;
    private readonly bool _portalZpOnlyNewMessages;
    private readonly ILogger<MainViewModel> _logger;
    private readonly AsyncRelayCommand _selectCertificateFromWindowsCommand;
    private readonly AsyncRelayCommand _selectCertificateFromFileCommand;
    private readonly AsyncRelayCommand _synchronizeCommand;
    private readonly AsyncRelayCommand _checkVzpCertificateCommand;
    private readonly RelayCommand _cancelCommand;
    private readonly AsyncRelayCommand _retryPendingCommand;
    private readonly AsyncRelayCommand _loadPortalZpMailboxesCommand;
    private readonly AsyncRelayCommand _loadPortalZpMessagesCommand;
    private readonly AsyncRelayCommand _downloadPortalZpAttachmentsCommand;
    /// <summary>
    /// Has a single slot and serializes writes of the remembered key made by
    /// ApplyCredentialPreferenceAsync, SaveApiKeyAsync and WaitForCredentialPreference.
    /// </summary>
    private readonly SemaphoreSlim _credentialPreferenceGate = new(1, 1);
    private readonly IUserSettingsStore _userSettingsStore;
    /// <summary>
    /// Stays null until it is loaded from user settings or set by a full, production-mode
    /// successful transfer in ShowSynchronizationResult.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulTransferUtc;
    private bool _isEditingApiKey;
    /// <summary>
    /// True only while SaveApiKeyAsync runs. It lowers CanEditConnection and makes
    /// WaitForCredentialPreference skip its blocking flush.
    /// </summary>
    private bool _isSavingApiKey;
    private string _apiKeyDraft = string.Empty;
    private string _apiKey = string.Empty;
    /// <summary>
    /// Starts as true, so a key that is typed or loaded is persisted unless the user unchecks the
    /// option.
    /// </summary>
    private bool _rememberApiKey = true;
    /// <summary>
    /// Owned by this view model: it is disposed when replaced, or by DisposeSelectedCertificate
    /// once disposal is requested and no operation is using it.
    /// </summary>
    private SelectedCertificate? _selectedCertificate;
    /// <summary>
    /// Holds the source of the running operation and is null when idle. Cancel and Dispose cancel
    /// it, and Dispose uses its null state to decide whether the certificate can be disposed
    /// immediately.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private bool _isBusy;
    private int _progressValue;
    private bool _hasResult;
    private string _statusText = "Připraveno.";
    private string _resultMessage = string.Empty;
    private string _resultDetails = string.Empty;
    private Brush _resultBackgroundBrush = SuccessBackgroundBrush;
    private Brush _resultBorderBrush = SuccessBorderBrush;
    private int _pendingUploadCount;
    private bool _disposeRequested;
    private string _portalZpStatusText = "Vyberte certifikát a načtěte seznam schránek.";
    private PortalZpInsuranceCompanyItem? _selectedPortalZpInsuranceCompany;
    private PortalZpMailboxInfo? _selectedPortalZpMailbox;
    private PortalZpMessageInfo? _selectedPortalZpMessage;
    /// <summary>
    /// Incremented once per queued preference change. A value of zero means no change was ever
    /// queued, which WaitForCredentialPreference relies on.
    /// </summary>
    private int _credentialPreferenceVersion;
    /// <summary>
    /// Holds 0 or 1 and is switched only through Interlocked operations, so at most one
    /// ApplyCredentialPreferenceAsync loop is started at a time.
    /// </summary>
    private int _credentialPreferenceWorkerActive;

    public MainViewModel(
        ICertificatePicker certificatePicker,
        ICredentialStore credentialStore,
        ISynchronizationService synchronizationService,
        IVzpB2bApiClient vzpB2bApiClient,
        IPortalZpApiClient portalZpApiClient,
        IPortalZpAttachmentSaver portalZpAttachmentSaver,
        ISynchronizationErrorMapper errorMapper,
        IUploadQueue uploadQueue,
        IDiagnosticsFolderService diagnosticsFolderService,
        IOptions<DemoModeOptions> demoOptions,
        IOptions<PortalZpOptions> portalZpOptions,
        ILogger<MainViewModel> logger,
        IUserSettingsStore userSettingsStore)
    {
        _certificatePicker = certificatePicker ?? throw new ArgumentNullException(nameof(certificatePicker));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));
        _vzpB2bApiClient = vzpB2bApiClient ?? throw new ArgumentNullException(nameof(vzpB2bApiClient));
        _portalZpApiClient = portalZpApiClient ?? throw new ArgumentNullException(nameof(portalZpApiClient));
        _portalZpAttachmentSaver = portalZpAttachmentSaver ?? throw new ArgumentNullException(nameof(portalZpAttachmentSaver));
        _errorMapper = errorMapper ?? throw new ArgumentNullException(nameof(errorMapper));
        _uploadQueue = uploadQueue ?? throw new ArgumentNullException(nameof(uploadQueue));
        _diagnosticsFolderService = diagnosticsFolderService ?? throw new ArgumentNullException(nameof(diagnosticsFolderService));
        // Both option wrappers are only read here for their values and are not kept as fields.
        ArgumentNullException.ThrowIfNull(demoOptions);
        ArgumentNullException.ThrowIfNull(portalZpOptions);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _userSettingsStore = userSettingsStore;
        IsDemoMode = demoOptions.Value.Enabled;
        IsMockCybevioUpload = demoOptions.Value.MockCybevioUpload;
        PortalZpEnvironmentText = portalZpOptions.Value.UsePilot ? "Pilot" : "Produkce";
        _portalZpOnlyNewMessages = portalZpOptions.Value.OnlyNewMessages;
        // Pilot mode offers only the single "PILOT" code. Otherwise the configured codes are
        // deduplicated by ordinal comparison, keeping first-occurrence order, so
        // ["205","205","207"] yields 205 then 207. An empty list leaves no company selected, which
        // disables the mailbox command.
        var insuranceCompanyCodes = portalZpOptions.Value.UsePilot
            ? ["PILOT"]
            : portalZpOptions.Value.InsuranceCompanies.Distinct(StringComparer.Ordinal).ToArray();
        foreach (var insuranceCompanyCode in insuranceCompanyCodes)
        {
            PortalZpInsuranceCompanies.Add(new PortalZpInsuranceCompanyItem(insuranceCompanyCode, InsuranceCompanyName(insuranceCompanyCode)));
        }
        // Writes the field rather than the property because the setter calls
        // NotifyPortalZpCommands, which dereferences command fields that are only assigned further
        // down.
        _selectedPortalZpInsuranceCompany = PortalZpInsuranceCompanies.FirstOrDefault();

        // Both certificate pickers follow CanEditConnection, so they are blocked while any
        // operation runs or a key save is in progress.
        _selectCertificateFromWindowsCommand = new AsyncRelayCommand(
            () => SelectCertificateAsync(_certificatePicker.PickFromWindowsStoreAsync),
            () => CanEditConnection);
        _selectCertificateFromFileCommand = new AsyncRelayCommand(
            () => SelectCertificateAsync(_certificatePicker.PickFromFileAsync),
            () => CanEditConnection);
        // Synchronization needs an idle view model, no unfinished key edit, a selected certificate
        // and a non-blank key. Each of these inputs triggers NotifyConnectionChanged or the IsBusy
        // setter when it changes.
        _synchronizeCommand = new AsyncRelayCommand(SynchronizeAsync, () => !IsBusy && !IsEditingApiKey && HasCertificate && HasApiKey);
        _checkVzpCertificateCommand = new AsyncRelayCommand(CheckVzpCertificateAsync, () => !IsBusy && _selectedCertificate is not null);
        // Cancel is enabled exactly while IsBusy is true. It only has an effect on operations that
        // installed a source in _operationCancellation.
        _cancelCommand = new RelayCommand(Cancel, () => IsBusy);
        _retryPendingCommand = new AsyncRelayCommand(RetryPendingAsync, () => !IsBusy && PendingUploadCount > 0);
        _loadPortalZpMailboxesCommand = new AsyncRelayCommand(
            LoadPortalZpMailboxesAsync,
            () => !IsBusy && _selectedCertificate is not null && SelectedPortalZpInsuranceCompany is not null);
        _loadPortalZpMessagesCommand = new AsyncRelayCommand(
            LoadPortalZpMessagesAsync,
            () => !IsBusy && _selectedCertificate is not null && SelectedPortalZpMailbox is not null);
        _downloadPortalZpAttachmentsCommand = new AsyncRelayCommand(
            DownloadPortalZpAttachmentsAsync,
            () => !IsBusy && _selectedCertificate is not null && SelectedPortalZpMessage is not null);
        // Unlike the other commands, no can-execute condition is passed here, so opening
        // diagnostics does not depend on IsBusy.
        OpenDiagnosticsCommand = new RelayCommand(OpenDiagnosticsFolder);
    }

    public bool IsDemoMode { get; }

    public bool IsMockCybevioUpload { get; }

    /// <summary>
    /// When true, ShowSynchronizationResult does not record a successful transfer time.
    /// </summary>
    public bool IsNonProductionMode => IsDemoMode || IsMockCybevioUpload;

    /// <summary>
    /// The switch on the two option flags picks one of three banner texts; with neither flag set it
    /// returns an empty string.
    /// </summary>
    public string ModeBannerText => (IsDemoMode, IsMockCybevioUpload) switch
    {
        (true, true) => "DEMO REŽIM – zdrojová data jsou testovací a upload do Cybeviou je mockovaný.",
        (true, false) => "DEMO REŽIM – zdrojová data jsou testovací; upload do Cybeviou je skutečný.",
        (false, true) => "MOCK UPLOAD – Cybevio API se nevolá a výsledek odeslání je pouze simulovaný.",
        _ => string.Empty
    };

    public ObservableCollection<PortalZpInsuranceCompanyItem> PortalZpInsuranceCompanies { get; } = [];

    public ObservableCollection<PortalZpMailboxInfo> PortalZpMailboxes { get; } = [];

    public ObservableCollection<PortalZpMessageInfo> PortalZpMessages { get; } = [];

    /// <summary>
    /// A null value is stored as an empty string. After a real change the connection-dependent
    /// state is refreshed, and the change is persisted only while RememberApiKey is on. With
    /// remember off, the store is updated later by a toggle or by SynchronizeAsync.
    /// </summary>
    public string ApiKey
    {
        get => _apiKey;
        set
        {
            if (SetProperty(ref _apiKey, value ?? string.Empty))
            {
                NotifyConnectionChanged();
                if (RememberApiKey)
                {
                    QueueCredentialPreferenceUpdate();
                }
            }
        }
    }

    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);

    public bool HasCertificate => _selectedCertificate is not null;

    /// <summary>
    /// Also gates BeginApiKeyEdit, CancelApiKeyEdit and SaveApiKeyAsync, not only the certificate
    /// commands.
    /// </summary>
    public bool CanEditConnection => !IsBusy && !_isSavingApiKey;

    public bool IsEditingApiKey
    {
        get => _isEditingApiKey;
        private set
        {
            if (SetProperty(ref _isEditingApiKey, value))
            {
                NotifyConnectionChanged();
            }
        }
    }

    /// <summary>
    /// Kept separate from ApiKey so typing a new key leaves the active key untouched until
    /// SaveApiKeyAsync commits it.
    /// </summary>
    public string ApiKeyDraft
    {
        get => _apiKeyDraft;
        set => SetProperty(ref _apiKeyDraft, value);
    }

    /// <summary>
    /// While idle with no result shown, a missing certificate or key message wins, then the
    /// pending-edit hint, then the ready text; otherwise StatusText is shown. For example, with a
    /// certificate selected, an empty key and no result, the first branch returns the "zadejte
    /// Cybevio API klíč" message.
    /// </summary>
    public string DisplayStatus
        => !IsBusy && !HasResult && (!HasCertificate || !HasApiKey)
            ? HasCertificate ? "Pro přenos zadejte Cybevio API klíč." : HasApiKey ? "Pro přenos vyberte certifikát." : "Pro přenos vyberte certifikát a zadejte Cybevio API klíč."
            : !IsBusy && !HasResult && IsEditingApiKey
                ? "Uložte nebo zrušte rozpracovanou změnu klíče."
                : !IsBusy && !HasResult
                    ? "Připraveno k přenosu"
                    : StatusText;

    /// <summary>
    /// The stored UTC time is converted to local time and shown with the short general "g"
    /// date-time format.
    /// </summary>
    public string LastSuccessfulTransferText => _lastSuccessfulTransferUtc is { } timestamp
        ? $"Poslední úspěšný přenos: {timestamp.ToLocalTime():g}"
        : "Zatím nebyl dokončen žádný úspěšný přenos.";

    /// <summary>
    /// Starting an edit clears only the draft. The active key stays in force, but IsEditingApiKey
    /// disables synchronization until the edit is saved or cancelled.
    /// </summary>
    public void BeginApiKeyEdit()
    {
        if (!CanEditConnection)
        {
            return;
        }

        ApiKeyDraft = string.Empty;
        IsEditingApiKey = true;
    }

    public void CancelApiKeyEdit()
    {
        if (!CanEditConnection)
        {
            return;
        }

        ApiKeyDraft = string.Empty;
        IsEditingApiKey = false;
    }

    /// <summary>
    /// Returns true only after the store accepted the draft. A blank draft or a store failure
    /// leaves the editor open with the previous key still active.
    /// </summary>
    public async Task<bool> SaveApiKeyAsync()
    {
        if (!CanEditConnection || !IsEditingApiKey)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(ApiKeyDraft))
        {
            ShowError("Zadejte Cybevio API klíč. Prázdný klíč nelze uložit.");
            return false;
        }

        // The flag blocks certificate selection and further key edits during the await, and tells
        // a concurrent Dispose not to block on the gate.
        _isSavingApiKey = true;
        OnPropertyChanged(nameof(CanEditConnection));
        _selectCertificateFromWindowsCommand.NotifyCanExecuteChanged();
        _selectCertificateFromFileCommand.NotifyCanExecuteChanged();
        try
        {
            // Do not overlap the normal Save/Delete preference path. If save succeeds,
            // an in-flight stale remember=true update has necessarily completed before
            // committing the new in-memory key; a later update remains serialized too.
            await _credentialPreferenceGate.WaitAsync();
            try
            {
                await _credentialStore.SaveApiKeyAsync(ApiKeyDraft);
                // The fields are written directly instead of through the ApiKey and RememberApiKey
                // setters, because those setters would queue another worker to save a key that was
                // just stored.
                _apiKey = ApiKeyDraft;
                _rememberApiKey = true;
                OnPropertyChanged(nameof(ApiKey));
                OnPropertyChanged(nameof(RememberApiKey));
            }
            finally
            {
                _credentialPreferenceGate.Release();
            }

            // Ending the edit runs NotifyConnectionChanged through the IsEditingApiKey setter,
            // which also publishes HasApiKey after the direct field write above.
            ApiKeyDraft = string.Empty;
            IsEditingApiKey = false;
            HasResult = false;
            return true;
        }
        catch (Exception exception)
        {
            // The fields are assigned only after a successful store call, so on any failure here
            // the old key and remember flag remain as they were.
            ShowError("Cybevio API klíč se nepodařilo uložit. Původní klíč zůstává v platnosti.");
            LogUiFailure("Saving API key", exception);
            return false;
        }
        finally
        {
            // Runs on every path, including the early validation failures after this try began, so
            // certificate selection always becomes available again.
            _isSavingApiKey = false;
            OnPropertyChanged(nameof(CanEditConnection));
            _selectCertificateFromWindowsCommand.NotifyCanExecuteChanged();
            _selectCertificateFromFileCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// HasApiKey, HasCertificate and DisplayStatus are computed properties, so bindings only
    /// refresh them when these notifications are raised.
    /// </summary>
    private void NotifyConnectionChanged()
    {
        OnPropertyChanged(nameof(HasApiKey));
        OnPropertyChanged(nameof(HasCertificate));
        OnPropertyChanged(nameof(DisplayStatus));
        _synchronizeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every actual change queues a store update: unchecking deletes the stored key, and checking
    /// saves the current key if it is not blank.
    /// </summary>
    public bool RememberApiKey
    {
        get => _rememberApiKey;
        set
        {
            if (!SetProperty(ref _rememberApiKey, value))
            {
                return;
            }

            QueueCredentialPreferenceUpdate();
        }
    }

    /// <summary>
    /// Every command predicate and CanEditConnection read IsBusy, so each transition re-evaluates
    /// all of them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanEditConnection));
            OnPropertyChanged(nameof(DisplayStatus));
            _selectCertificateFromWindowsCommand.NotifyCanExecuteChanged();
            _selectCertificateFromFileCommand.NotifyCanExecuteChanged();
            _synchronizeCommand.NotifyCanExecuteChanged();
            _checkVzpCertificateCommand.NotifyCanExecuteChanged();
            _cancelCommand.NotifyCanExecuteChanged();
            _retryPendingCommand.NotifyCanExecuteChanged();
            NotifyPortalZpCommands();
        }
    }

    public int ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public string StatusText
    {
        get => _statusText;
        // StatusText and HasResult both feed DisplayStatus, so a change to either also re-raises
        // that property.
        private set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(DisplayStatus)); }
    }

    public bool HasResult
    {
        get => _hasResult;
        private set { if (SetProperty(ref _hasResult, value)) OnPropertyChanged(nameof(DisplayStatus)); }
    }

    public string ResultMessage
    {
        get => _resultMessage;
        private set => SetProperty(ref _resultMessage, value);
    }

    public string ResultDetails
    {
        get => _resultDetails;
        private set => SetProperty(ref _resultDetails, value);
    }

    public Brush ResultBackgroundBrush
    {
        get => _resultBackgroundBrush;
        private set => SetProperty(ref _resultBackgroundBrush, value);
    }

    public Brush ResultBorderBrush
    {
        get => _resultBorderBrush;
        private set => SetProperty(ref _resultBorderBrush, value);
    }

    /// <summary>
    /// A change refreshes the plural text and the retry command, whose predicate requires a count
    /// above zero.
    /// </summary>
    public int PendingUploadCount
    {
        get => _pendingUploadCount;
        private set
        {
            if (SetProperty(ref _pendingUploadCount, value))
            {
                OnPropertyChanged(nameof(PendingUploadsText));
                _retryPendingCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Chooses the Czech plural form: 1 uses the singular, 2 to 4 use "přenosy" and 5 or more use
    /// "přenosů". For example, 3 gives "3 přenosy čekají na odeslání." and 7 gives "7 přenosů čeká
    /// na odeslání.".
    /// </summary>
    public string PendingUploadsText => PendingUploadCount switch
    {
        0 => "Žádné přenosy nečekají na odeslání.",
        1 => "1 přenos čeká na odeslání.",
        < 5 => $"{PendingUploadCount} přenosy čekají na odeslání.",
        _ => $"{PendingUploadCount} přenosů čeká na odeslání."
    };

    public string PortalZpEnvironmentText { get; }

    /// <summary>
    /// A new company invalidates the loaded mailboxes. Clearing the mailbox selection cascades
    /// through its own setter and also clears the messages.
    /// </summary>
    public PortalZpInsuranceCompanyItem? SelectedPortalZpInsuranceCompany
    {
        get => _selectedPortalZpInsuranceCompany;
        set
        {
            if (!SetProperty(ref _selectedPortalZpInsuranceCompany, value))
            {
                return;
            }

            PortalZpMailboxes.Clear();
            SelectedPortalZpMailbox = null;
            PortalZpStatusText = "Načtěte seznam schránek vybrané pojišťovny.";
            NotifyPortalZpCommands();
        }
    }

    /// <summary>
    /// A new mailbox invalidates its message list, so the messages and the selected message are
    /// cleared before the commands are re-evaluated.
    /// </summary>
    public PortalZpMailboxInfo? SelectedPortalZpMailbox
    {
        get => _selectedPortalZpMailbox;
        set
        {
            if (!SetProperty(ref _selectedPortalZpMailbox, value))
            {
                return;
            }

            PortalZpMessages.Clear();
            SelectedPortalZpMessage = null;
            NotifyPortalZpCommands();
        }
    }

    public PortalZpMessageInfo? SelectedPortalZpMessage
    {
        get => _selectedPortalZpMessage;
        set
        {
            if (!SetProperty(ref _selectedPortalZpMessage, value))
            {
                return;
            }

            NotifyPortalZpCommands();
        }
    }

    public string PortalZpStatusText
    {
        get => _portalZpStatusText;
        private set => SetProperty(ref _portalZpStatusText, value);
    }

    /// <summary>
    /// These certificate texts are derived on every read; NotifyCertificateChanged raises them
    /// after a new selection.
    /// </summary>
    public string CertificateDisplayName => _selectedCertificate?.Info.DisplayName ?? "Certifikát zatím nebyl vybrán";

    public string CertificateValidityText
        => _selectedCertificate is null
            ? "Platnost: –"
            : $"Platnost: {_selectedCertificate.Info.NotBefore.ToLocalTime():d} až {_selectedCertificate.Info.NotAfter.ToLocalTime():d}";

    public string CertificatePrivateKeyText
        => _selectedCertificate is null ? "Privátní klíč: –" : _selectedCertificate.Info.HasPrivateKey ? "Privátní klíč: ano" : "Privátní klíč: ne";

    /// <summary>
    /// With no certificate the nullable status is null, so it falls to the default branch, as would
    /// any unlisted status value.
    /// </summary>
    public string CertificateStatusText => _selectedCertificate?.Info.Status switch
    {
        CertificateStatus.Valid => "Platný",
        CertificateStatus.NotYetValid => "Zatím neplatný",
        CertificateStatus.Expired => "Expirovaný",
        CertificateStatus.WithoutPrivateKey => "Chybí privátní klíč",
        CertificateStatus.Invalid => "Neplatný",
        _ => "Zatím nevybraný"
    };

    public Brush CertificateStatusBrush => _selectedCertificate?.Info.Status switch
    {
        CertificateStatus.Valid => SuccessBrush,
        CertificateStatus.NotYetValid or CertificateStatus.WithoutPrivateKey => WarningBrush,
        CertificateStatus.Expired or CertificateStatus.Invalid => ErrorBrush,
        _ => NeutralBrush
    };

    public AsyncRelayCommand SelectCertificateFromWindowsCommand => _selectCertificateFromWindowsCommand;

    public AsyncRelayCommand SelectCertificateFromFileCommand => _selectCertificateFromFileCommand;

    public AsyncRelayCommand SynchronizeCommand => _synchronizeCommand;

    public AsyncRelayCommand CheckVzpCertificateCommand => _checkVzpCertificateCommand;

    public RelayCommand CancelCommand => _cancelCommand;

    public AsyncRelayCommand RetryPendingCommand => _retryPendingCommand;

    public AsyncRelayCommand LoadPortalZpMailboxesCommand => _loadPortalZpMailboxesCommand;

    public AsyncRelayCommand LoadPortalZpMessagesCommand => _loadPortalZpMessagesCommand;

    public AsyncRelayCommand DownloadPortalZpAttachmentsCommand => _downloadPortalZpAttachmentsCommand;

    public RelayCommand OpenDiagnosticsCommand { get; }

    /// <summary>
    /// Each step catches and logs its own failure, so a broken credential store does not prevent
    /// the last transfer time or the pending count from loading.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var savedApiKey = await _credentialStore.GetApiKeyAsync();
            if (!string.IsNullOrEmpty(savedApiKey))
            {
                // With remember at its default of true, this assignment queues a worker that
                // writes the same key back. Setting RememberApiKey afterwards only queues another
                // update if the flag had changed.
                ApiKey = savedApiKey;
                RememberApiKey = true;
            }
        }
        catch (Exception exception)
        {
            LogUiFailure("Loading saved API key", exception);
        }

        try
        {
            _lastSuccessfulTransferUtc = _userSettingsStore.Load().LastSuccessfulTransferUtc;
            OnPropertyChanged(nameof(LastSuccessfulTransferText));
        }
        catch (Exception exception)
        {
            LogUiFailure("Loading last successful transfer", exception);
        }
        // Opens the key editor on start when no key was loaded, which keeps synchronization
        // disabled until a key is saved.
        IsEditingApiKey = !HasApiKey;

        await RefreshPendingCountAsync();
    }

    /// <summary>
    /// Dispose is idempotent. It flushes the key preference first, then cancels any running
    /// operation.
    /// </summary>
    public void Dispose()
    {
        if (_disposeRequested)
        {
            return;
        }

        _disposeRequested = true;
        // _disposeRequested is already set, so QueueCredentialPreferenceUpdate ignores later
        // changes and a finishing worker does not restart.
        WaitForCredentialPreference();
        _operationCancellation?.Cancel();

        // Synchronization owns lifetime while a task is active. It disposes the borrowed
        // certificate in its finally block after the underlying HTTP exchange stops.
        if (_operationCancellation is null)
        {
            DisposeSelectedCertificate();
        }
    }

    /// <summary>
    /// Runs a picker delegate and swaps the selection. A null result, such as a dismissed dialog,
    /// leaves the current certificate unchanged.
    /// </summary>
    private async Task SelectCertificateAsync(Func<CancellationToken, Task<SelectedCertificate?>> pickCertificateAsync)
    {
        IsBusy = true;
        try
        {
            var certificate = await pickCertificateAsync(CancellationToken.None);
            if (certificate is null)
            {
                return;
            }

            // If Dispose ran while the picker was open, the new certificate is released at once so
            // nothing is left to leak.
            if (_disposeRequested)
            {
                certificate.Dispose();
                return;
            }

            // The field is switched before the old certificate is disposed, so
            // _selectedCertificate never refers to a disposed object.
            var previousCertificate = _selectedCertificate;
            _selectedCertificate = certificate;
            previousCertificate?.Dispose();
            NotifyCertificateChanged();
            _synchronizeCommand.NotifyCanExecuteChanged();
            _checkVzpCertificateCommand.NotifyCanExecuteChanged();
            NotifyPortalZpCommands();
            HasResult = false;
            StatusText = "Certifikát byl vybrán.";
        }
        catch (CertificateLoadException exception)
        {
            // Certificate load failures get the mapper's specific user message; any other
            // exception gets the generic text.
            ShowError(_errorMapper.MapCertificateLoad(exception).UserMessage);
            LogUiFailure("Loading certificate", exception);
        }
        catch (Exception exception)
        {
            ShowError("Certifikát se nepodařilo načíst. Zkontrolujte soubor, heslo nebo úložiště certifikátů.");
            LogUiFailure("Selecting certificate", exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the VZP B2B gateway for the selected certificate's status. It reports success, an HTTP
    /// 401 as an unpaired or inactive certificate, or any other status code together with the
    /// response body.
    /// </summary>
    private async Task CheckVzpCertificateAsync()
    {
        if (_selectedCertificate is null)
        {
            ShowError("Nejprve vyberte certifikát.");
            return;
        }

        HasResult = false;
        IsBusy = true;
        StatusText = "Ověřuji certifikát na produkční B2B bráně VZP…";
        // The using declaration disposes this source after the finally block has run, so a later
        // operation's source is never disposed here.
        using var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;

        try
        {
            var result = await _vzpB2bApiClient.GetCertificateStatusAsync(_selectedCertificate.Certificate, operationCancellation.Token);
            if (result.IsSuccess)
            {
                ShowSuccess("VZP B2B odpovědělo úspěšně.", string.IsNullOrWhiteSpace(result.ResponseText) ? "Služba vrátila prázdnou odpověď." : result.ResponseText);
                StatusText = "Ověření VZP B2B bylo dokončeno.";
                return;
            }

            if (result.StatusCode == (int)HttpStatusCode.Unauthorized)
            {
                ShowError("VZP B2B certifikát neautorizovalo (HTTP 401).", "Certifikát pravděpodobně není na B2B účtu VZP napárovaný nebo aktivní.");
                StatusText = "Ověření VZP B2B se nezdařilo.";
                return;
            }

            ShowError($"VZP B2B vrátilo chybu HTTP {result.StatusCode}.", result.ResponseText);
            StatusText = "Ověření VZP B2B se nezdařilo.";
        }
        catch (OperationCanceledException)
        {
            ShowError("Ověření VZP B2B bylo zrušeno.");
            StatusText = "Operace byla zrušena.";
        }
        catch (HttpRequestException exception)
        {
            ShowError("K produkční B2B bráně VZP se nepodařilo připojit.", "Zkontrolujte připojení, důvěryhodnost certifikátů a platnost vybraného klientského certifikátu.");
            StatusText = "Ověření VZP B2B se nezdařilo.";
            LogUiFailure("Checking VZP B2B certificate status", exception);
        }
        catch (Exception exception)
        {
            ShowError("Ověření certifikátu na VZP B2B se nepodařilo.");
            StatusText = "Ověření VZP B2B se nezdařilo.";
            LogUiFailure("Checking VZP B2B certificate status", exception);
        }
        finally
        {
            // The field is cleared only while it still points at this operation's source.
            if (ReferenceEquals(_operationCancellation, operationCancellation))
            {
                _operationCancellation = null;
            }

            IsBusy = false;
            // Dispose skipped disposing the certificate because an operation was running, so that
            // work is completed here once the operation has stopped.
            if (_disposeRequested)
            {
                DisposeSelectedCertificate();
            }
        }
    }

    /// <summary>
    /// Loads mailboxes for the selected company, replaces the list and selects the first entry.
    /// That selection in turn clears any previously loaded messages.
    /// </summary>
    private async Task LoadPortalZpMailboxesAsync()
    {
        if (_selectedCertificate is null || SelectedPortalZpInsuranceCompany is null)
        {
            ShowError("Nejprve vyberte certifikát a pojišťovnu.");
            return;
        }

        // The selected certificate and company are read inside the lambda, that is, at the time
        // RunPortalZpOperationAsync invokes it.
        await RunPortalZpOperationAsync("Načítám schránky z Portálu ZP…", async cancellationToken =>
        {
            var mailboxes = await _portalZpApiClient.GetMailboxesAsync(
                _selectedCertificate.Certificate,
                SelectedPortalZpInsuranceCompany.Code,
                cancellationToken);

            PortalZpMailboxes.Clear();
            foreach (var mailbox in mailboxes)
            {
                PortalZpMailboxes.Add(mailbox);
            }

            SelectedPortalZpMailbox = PortalZpMailboxes.FirstOrDefault();
            PortalZpStatusText = mailboxes.Count == 0
                ? "Portál ZP nevrátil žádnou schránku."
                : $"Načteno schránek: {mailboxes.Count}. Vyberte schránku a načtěte zprávy.";
        });
    }

    /// <summary>
    /// Loads messages for the selected mailbox, passing the configured only-new option, then
    /// selects the first message or reports an empty result.
    /// </summary>
    private async Task LoadPortalZpMessagesAsync()
    {
        if (_selectedCertificate is null || SelectedPortalZpInsuranceCompany is null || SelectedPortalZpMailbox is null)
        {
            ShowError("Nejprve načtěte a vyberte schránku.");
            return;
        }

        await RunPortalZpOperationAsync("Načítám zprávy ze schránky…", async cancellationToken =>
        {
            var messages = await _portalZpApiClient.GetMessagesAsync(
                _selectedCertificate.Certificate,
                SelectedPortalZpInsuranceCompany.Code,
                SelectedPortalZpMailbox.Id,
                _portalZpOnlyNewMessages,
                cancellationToken);

            PortalZpMessages.Clear();
            foreach (var message in messages)
            {
                PortalZpMessages.Add(message);
            }

            SelectedPortalZpMessage = PortalZpMessages.FirstOrDefault();
            PortalZpStatusText = messages.Count == 0
                ? "Ve schránce nejsou žádné zprávy odpovídající konfiguraci."
                : $"Načteno zpráv: {messages.Count}. Vyberte zprávu pro stažení příloh.";
        });
    }

    /// <summary>
    /// Downloads the selected message's attachments and hands them to the saver. An empty download
    /// and a null save result each end with a status line only.
    /// </summary>
    private async Task DownloadPortalZpAttachmentsAsync()
    {
        if (_selectedCertificate is null || SelectedPortalZpInsuranceCompany is null || SelectedPortalZpMessage is null)
        {
            ShowError("Nejprve načtěte a vyberte zprávu.");
            return;
        }

        await RunPortalZpOperationAsync("Stahuji přílohy zprávy…", async cancellationToken =>
        {
            var attachments = await _portalZpApiClient.DownloadAttachmentsAsync(
                _selectedCertificate.Certificate,
                SelectedPortalZpInsuranceCompany.Code,
                SelectedPortalZpMessage.Id,
                cancellationToken);

            if (attachments.Count == 0)
            {
                PortalZpStatusText = "Vybraná zpráva neobsahuje žádné soubory.";
                return;
            }

            var saveResult = await _portalZpAttachmentSaver.SaveAsync(attachments, cancellationToken);
            // A null result from the saver is treated as the user cancelling the save, so no
            // result panel is shown.
            if (saveResult is null)
            {
                PortalZpStatusText = "Uložení souborů bylo zrušeno.";
                return;
            }

            PortalZpStatusText = $"Uloženo souborů: {saveResult.FilePaths.Count}.";
            ShowSuccess("Soubory z Portálu ZP byly uloženy.", $"Počet: {saveResult.FilePaths.Count} · Složka: {saveResult.FolderPath}");
        });
    }

    /// <summary>
    /// Shared wrapper for the three Portal ZP actions. It reports progress and errors in
    /// PortalZpStatusText and uses the same busy and cancellation pattern as the other operations.
    /// </summary>
    private async Task RunPortalZpOperationAsync(string status, Func<CancellationToken, Task> operation)
    {
        HasResult = false;
        IsBusy = true;
        PortalZpStatusText = status;

        using var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;

        try
        {
            await operation(operationCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            PortalZpStatusText = "Operace Portálu ZP byla zrušena.";
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            ShowError("Portál ZP certifikát neautorizoval.", "Zkontrolujte registraci certifikátu u vybrané pojišťovny.");
            PortalZpStatusText = "Komunikace s Portálem ZP se nezdařila.";
            LogUiFailure("Browsing Portal ZP", exception);
        }
        catch (Exception exception)
        {
            ShowError("Komunikace s Portálem ZP se nezdařila.", "Podrobnosti byly uloženy do diagnostiky.");
            PortalZpStatusText = "Komunikace s Portálem ZP se nezdařila.";
            LogUiFailure("Browsing Portal ZP", exception);
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operationCancellation))
            {
                _operationCancellation = null;
            }
            IsBusy = false;

            if (_disposeRequested)
            {
                DisposeSelectedCertificate();
            }
        }
    }

    /// <summary>
    /// Persists the key preference, runs the synchronization service with progress reporting and
    /// shows its result. The pending upload count is refreshed after every outcome.
    /// </summary>
    private async Task SynchronizeAsync()
    {
        HasResult = false;
        ProgressValue = 0;
        IsBusy = true;

        using var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;

        try
        {
            // The key and the remember flag are captured once, so the store update and the request
            // use the same values even if the user edits the key meanwhile.
            var apiKey = ApiKey;
            var rememberApiKey = RememberApiKey;
            // The store update comes first; if it throws, the synchronization does not start and
            // the generic error below is shown.
            await UpdateCredentialStoreAsync(apiKey, rememberApiKey, operationCancellation.Token);

            var request = new SynchronizationRequest(_selectedCertificate?.Certificate, apiKey);
            // Progress<T> posts each callback to the synchronization context that is current when
            // it is constructed here, where the handlers update bound properties.
            var progress = new Progress<SynchronizationProgress>(update =>
            {
                ProgressValue = update.Percent;
                StatusText = update.Message;
            });

            var result = await _synchronizationService.SynchronizeAsync(request, progress, operationCancellation.Token);
            ShowSynchronizationResult(result);
        }
        catch (OperationCanceledException)
        {
            ShowError("Operace byla zrušena.");
            StatusText = "Operace byla zrušena.";
        }
        catch (Exception exception)
        {
            ShowError("Přenos se nepodařilo dokončit. Podrobnosti jsou v diagnostickém logu.");
            StatusText = "Přenos se nepodařilo dokončit.";
            LogUiFailure("Running synchronization", exception);
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operationCancellation))
            {
                _operationCancellation = null;
            }

            IsBusy = false;
            await RefreshPendingCountAsync();

            if (_disposeRequested)
            {
                DisposeSelectedCertificate();
            }
        }
    }

    /// <summary>
    /// Resends queued uploads with the current key, then recounts them. If 3 were pending and 1
    /// remains, the partial message is shown with "1 přenos čeká na odeslání.".
    /// </summary>
    private async Task RetryPendingAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            ShowError("Pro opakované odeslání zadejte Cybevio API klíč.");
            return;
        }

        IsBusy = true;
        StatusText = "Odesílám čekající přenosy…";

        using var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;
        var apiKey = ApiKey;

        try
        {
            await _uploadQueue.RetryPendingAsync(apiKey, operationCancellation.Token);
            await RefreshPendingCountAsync();
            ShowSuccess(
                PendingUploadCount == 0 ? "Čekající přenosy byly odeslány." : "Opakované odeslání bylo dokončeno; některé přenosy stále čekají.",
                PendingUploadsText);
            StatusText = "Opakování dokončeno.";
        }
        catch (OperationCanceledException)
        {
            ShowError("Opakované odeslání bylo zrušeno.");
            StatusText = "Operace byla zrušena.";
        }
        catch (Exception exception)
        {
            ShowError("Čekající přenosy se nepodařilo odeslat. Zkuste to prosím později.");
            LogUiFailure("Retrying queued uploads", exception);
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operationCancellation))
            {
                _operationCancellation = null;
            }

            IsBusy = false;
            if (_disposeRequested)
            {
                DisposeSelectedCertificate();
            }
        }
    }

    /// <summary>
    /// Saves only when remember is on and the key is not blank; every other combination deletes the
    /// stored key. A blank key therefore also clears it.
    /// </summary>
    private async Task UpdateCredentialStoreAsync(string apiKey, bool rememberApiKey, CancellationToken cancellationToken)
    {
        if (rememberApiKey && !string.IsNullOrWhiteSpace(apiKey))
        {
            await _credentialStore.SaveApiKeyAsync(apiKey, cancellationToken);
        }
        else
        {
            await _credentialStore.DeleteApiKeyAsync(cancellationToken);
        }
    }

    // Apply the current checkbox/key preference as a small serialized current-state worker.
    // Unlike intent tokens tied to a specific user-interface invocation, every queued attempt
    // observes the latest value after rapid changes and after another update has completed.
    // Cleanup clears the worker flag before re-reading the version counter; start uses
    // compare-exchange so that at most one worker runs at a time.
    private async Task ApplyCredentialPreferenceAsync()
    {
        // The state read below may coalesce several user changes; the loop repeats until
        // no newer version was queued while the store was being updated.
        var appliedVersion = 0;
        // The continuations use ConfigureAwait(false), so ApiKey and RememberApiKey may be read on
        // a thread-pool thread. CancellationToken.None keeps operation cancellation from aborting
        // a preference write.
        await _credentialPreferenceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            do
            {
                // For example, if the version is 1 when read and a toggle raises it to 2 during
                // the save, the loop condition fails and the latest state is written again.
                appliedVersion = Volatile.Read(ref _credentialPreferenceVersion);
                if (RememberApiKey && !string.IsNullOrWhiteSpace(ApiKey))
                {
                    await _credentialStore.SaveApiKeyAsync(ApiKey, CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    await _credentialStore.DeleteApiKeyAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            while (appliedVersion != Volatile.Read(ref _credentialPreferenceVersion));
        }
        catch (Exception exception)
        {
            // An exception ends the loop. The logged failure is not retried unless the version
            // moved on past appliedVersion.
            LogUiFailure("Updating saved API key preference", exception);
        }
        finally
        {
            _credentialPreferenceGate.Release();

            // If a change increments the version after the flag was cleared, its own call starts a
            // worker. A change that came earlier is caught by the re-read below and restarted
            // here.
            Interlocked.Exchange(ref _credentialPreferenceWorkerActive, 0);
            if (!_disposeRequested && appliedVersion != Volatile.Read(ref _credentialPreferenceVersion))
            {
                StartCredentialPreferenceWorker();
            }
        }
    }

    /// <summary>
    /// Ignored after Dispose, since WaitForCredentialPreference has already written the final
    /// state.
    /// </summary>
    private void QueueCredentialPreferenceUpdate()
    {
        if (_disposeRequested)
        {
            return;
        }

        Interlocked.Increment(ref _credentialPreferenceVersion);
        StartCredentialPreferenceWorker();
    }

    private void StartCredentialPreferenceWorker()
    {
        // Only the caller that switches the flag from 0 to 1 starts a worker. Other callers rely
        // on the running loop re-reading the version counter.
        if (Interlocked.CompareExchange(ref _credentialPreferenceWorkerActive, 1, 0) == 0)
        {
            // No caller owns a token belonging to this checkbox edit. The worker always
            // observes the final value of whatever coalesced queue it processes.
            _ = ApplyCredentialPreferenceAsync();
        }
    }

    // Called from Dispose. The flush is synchronous so that the stored preference matches
    // the final in-memory state before the view model goes away.
    private void WaitForCredentialPreference()
    {
        // A version of zero means no preference change was ever queued, so the stored state
        // already matches and Dispose skips the blocking store call. A key save in flight holds
        // the gate until its continuation runs on the UI thread, which this wait would block; that
        // save already stores its key with remember on, so Dispose skips the flush then too.
        if (Volatile.Read(ref _credentialPreferenceVersion) == 0 || _isSavingApiKey)
        {
            return;
        }

        // This blocks the calling thread only until the worker finishes its current store call;
        // its continuations do not need this thread because of ConfigureAwait(false). The final
        // state is then written directly, whatever the worker last applied.
        _credentialPreferenceGate.Wait();
        try
        {
            if (RememberApiKey && !string.IsNullOrWhiteSpace(ApiKey))
            {
                _credentialStore.SaveApiKeyAsync(ApiKey).GetAwaiter().GetResult();
            }
            else
            {
                _credentialStore.DeleteApiKeyAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception exception)
        {
            LogUiFailure("Flushing saved API key preference", exception);
        }
        finally
        {
            _credentialPreferenceGate.Release();
        }
    }

    /// <summary>
    /// On failure the count keeps its previous value and the error is only logged.
    /// </summary>
    private async Task RefreshPendingCountAsync()
    {
        try
        {
            PendingUploadCount = (await _uploadQueue.GetPendingAsync()).Count;
        }
        catch (Exception exception)
        {
            LogUiFailure("Reading upload queue", exception);
        }
    }

    /// <summary>
    /// Has no effect during certificate selection, which does not install a cancellation source.
    /// </summary>
    private void Cancel()
        => _operationCancellation?.Cancel();

    private void OpenDiagnosticsFolder()
    {
        try
        {
            _diagnosticsFolderService.OpenDiagnosticsFolder();
        }
        catch (Exception exception)
        {
            ShowError("Složku s diagnostikou se nepodařilo otevřít.");
            LogUiFailure("Opening diagnostics folder", exception);
        }
    }

    /// <summary>
    /// Builds the detail line and shows a success or error panel. On a full success outside demo or
    /// mock mode, it also records and persists the completion time.
    /// </summary>
    private void ShowSynchronizationResult(SynchronizationResult result)
    {
        StatusText = result.UserMessage;
        // string.Create with CurrentCulture formats the interpolated counts using the user's
        // culture.
        var details = string.Create(
            CultureInfo.CurrentCulture,
            $"eRecept: {result.EreceptRecordCount} záznamů · eŽádanka: {result.EzadankaRecordCount} záznamů · Portál ZP: {result.PortalZpDocumentCount} souborů · ID přenosu: {result.TransferId}");

        // The Cybevio transfer ID is appended only when the server returned a non-blank one.
        if (!string.IsNullOrWhiteSpace(result.ServerTransferId))
        {
            details += " · ID Cybeviou: " + result.ServerTransferId;
        }

        details += $" · Dokončeno: {result.CompletedAtUtc.ToLocalTime():g}";

        if (result.IsSuccess)
        {
            if (!IsNonProductionMode && !result.IsPartialUpload)
            {
                _lastSuccessfulTransferUtc = result.CompletedAtUtc;
                OnPropertyChanged(nameof(LastSuccessfulTransferText));
                try
                {
                    var settings = _userSettingsStore.Load();
                    // The with expression copies the loaded settings and changes only the
                    // timestamp, so other stored settings are kept.
                    _userSettingsStore.Save(settings with { LastSuccessfulTransferUtc = result.CompletedAtUtc });
                }
                catch (Exception exception)
                {
                    LogUiFailure("Saving last successful transfer", exception);
                    // The in-memory time stays updated for this session; only persistence failed,
                    // and the user is told so in the details.
                    details += " · Čas přenosu se nepodařilo uložit pro příští spuštění.";
                }
            }

            ShowSuccess(result.UserMessage, details);
            return;
        }

        ShowError(result.UserMessage, details);
    }

    /// <summary>
    /// Unlike ShowError, this leaves StatusText unchanged, so its callers set the status
    /// themselves.
    /// </summary>
    private void ShowSuccess(string message, string details)
    {
        ResultMessage = message;
        ResultDetails = details;
        ResultBackgroundBrush = SuccessBackgroundBrush;
        ResultBorderBrush = SuccessBorderBrush;
        HasResult = true;
    }

    /// <summary>
    /// Sets StatusText as well as the panel, so DisplayStatus shows the error message once
    /// HasResult is true.
    /// </summary>
    private void ShowError(string message, string details = "")
    {
        StatusText = message;
        ResultMessage = message;
        ResultDetails = details;
        ResultBackgroundBrush = ErrorBackgroundBrush;
        ResultBorderBrush = ErrorBorderBrush;
        HasResult = true;
    }

    /// <summary>
    /// Certificate changes also affect HasCertificate and the synchronize command, so the
    /// connection notifications are raised first.
    /// </summary>
    private void NotifyCertificateChanged()
    {
        NotifyConnectionChanged();
        OnPropertyChanged(nameof(CertificateDisplayName));
        OnPropertyChanged(nameof(CertificateValidityText));
        OnPropertyChanged(nameof(CertificatePrivateKeyText));
        OnPropertyChanged(nameof(CertificateStatusText));
        OnPropertyChanged(nameof(CertificateStatusBrush));
    }

    private void NotifyPortalZpCommands()
    {
        _loadPortalZpMailboxesCommand.NotifyCanExecuteChanged();
        _loadPortalZpMessagesCommand.NotifyCanExecuteChanged();
        _downloadPortalZpAttachmentsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Maps the configured codes to short display names; any unlisted code gets the generic
    /// "Zdravotní pojišťovna" label.
    /// </summary>
    private static string InsuranceCompanyName(string code) => code switch
    {
        "201" => "VoZP",
        "205" => "ČPZP",
        "207" => "OZP",
        "209" => "ZPŠ",
        "213" => "RBP",
        "PILOT" => "Pilotní brána",
        _ => "Zdravotní pojišťovna"
    };

    /// <summary>
    /// Setting the field to null makes repeated calls harmless, since both Dispose and an
    /// operation's finally block may reach this method.
    /// </summary>
    private void DisposeSelectedCertificate()
    {
        _selectedCertificate?.Dispose();
        _selectedCertificate = null;
    }

    /// <summary>
    /// Logs only the operation name and the exception's type name; the exception message and stack
    /// trace are not passed to the logger.
    /// </summary>
    private void LogUiFailure(string operation, Exception exception) => _logger.LogError(
        "UI operation failed. Operation {Operation}, ExceptionType {ExceptionType}",
        operation,
        exception.GetType().FullName);

    /// <summary>
    /// ConvertFromString parses the colour text, and Freeze makes the brush immutable so the static
    /// instances can be shared across threads.
    /// </summary>
    private static Brush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
