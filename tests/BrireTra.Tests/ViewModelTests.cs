/*
 * Builds MainViewModel through the service collection that StubFixture prepares, registering this
 * test class as both credential store and certificate picker. The saved key therefore lives in
 * _storedKey, and a picked certificate is read from the fixture's client certificate file. Each
 * test passes its configuration as key/value pairs to CreateProvider and drives the view model
 * through its methods or commands. It then checks the displayed texts, the stored key, the written
 * files or the log folder. Run waits until a command can execute again, which the tests treat as
 * the end of its work.
 */
using BrireTra.App.Commands;
using BrireTra.App.Services;
using BrireTra.App.ViewModels;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Infrastructure.Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace BrireTra.Tests;

/// <summary>
/// The main window's view model as the program builds it, over the stand-ins, with an in-memory
/// key store and a picker that loads the stand-ins' client certificate file.
/// </summary>
[Collection(nameof(StubFixture))]
public sealed class ViewModelTests(StubFixture stubs) : ICredentialStore, ICertificatePicker
{
    /// <summary>
    /// Key store backing the ICredentialStore members: null means no key is saved, and
    /// DeleteApiKeyAsync returns it to null.
    /// </summary>
    private string? _storedKey;
    /// <summary>
    /// When set, SaveApiKeyAsync returns this task and leaves _storedKey unchanged, so a save stays
    /// pending until the test completes it.
    /// </summary>
    private TaskCompletionSource? _slowSave;

    [Fact]
    public async Task StartLoadsSavedKeyLastTransferPendingCountAndDemoBanner()
    {
        var lastTransfer = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        _storedKey = "saved-key";
        using var provider = CreateProvider(("Demo:Enabled", "true"));
        provider.GetRequiredService<IUserSettingsStore>().Save(new UserSettings { LastSuccessfulTransferUtc = lastTransfer });
        await provider.GetRequiredService<IUploadQueue>().EnqueueAsync(FakeServices.Pending(Guid.NewGuid()), CancellationToken.None);
        var viewModel = provider.GetRequiredService<MainViewModel>();

        await viewModel.InitializeAsync();

        Assert.Equal(("saved-key", false), (viewModel.ApiKey, viewModel.IsEditingApiKey));
        // Formatting with the same local time and "g" pattern keeps the assertion independent of
        // the machine's time zone.
        Assert.Contains($"{lastTransfer.ToLocalTime():g}", viewModel.LastSuccessfulTransferText);
        // A single queued upload is expected to give this exact singular text.
        Assert.Equal("1 přenos čeká na odeslání.", viewModel.PendingUploadsText);
        Assert.StartsWith("DEMO REŽIM", viewModel.ModeBannerText);
    }

    [Fact]
    public async Task ApiKeyEditRefusesEmptyKeySavesAndCancels()
    {
        using var provider = CreateProvider();
        var viewModel = provider.GetRequiredService<MainViewModel>();

        viewModel.BeginApiKeyEdit();
        // A whitespace-only draft must be refused with a message, leaving the edit open for the
        // next attempt.
        viewModel.ApiKeyDraft = " ";
        Assert.False(await viewModel.SaveApiKeyAsync());
        Assert.Equal("Zadejte Cybevio API klíč. Prázdný klíč nelze uložit.", viewModel.ResultMessage);
        viewModel.ApiKeyDraft = "first-key";
        Assert.True(await viewModel.SaveApiKeyAsync());
        viewModel.BeginApiKeyEdit();
        viewModel.ApiKeyDraft = "second-key";
        // Cancelling discards the second draft, so both the shown and the stored key stay at the
        // first one.
        viewModel.CancelApiKeyEdit();

        Assert.Equal(("first-key", "first-key", false), (viewModel.ApiKey, _storedKey, viewModel.IsEditingApiKey));
    }

    [Fact]
    public async Task ForgettingTheKeyDeletesItWhenTheWindowCloses()
    {
        _storedKey = "saved-key";
        using var provider = CreateProvider();
        var viewModel = provider.GetRequiredService<MainViewModel>();
        await viewModel.InitializeAsync();

        // With remembering switched off, Dispose is expected to delete the stored key while the
        // session keeps its key in memory.
        viewModel.RememberApiKey = false;
        viewModel.Dispose();

        Assert.Equal(("saved-key", null), (viewModel.ApiKey, _storedKey));
    }

    [Fact]
    public async Task ClosingTheWindowDuringAKeySaveDoesNotWaitForTheSave()
    {
        using var provider = CreateProvider();
        var viewModel = provider.GetRequiredService<MainViewModel>();
        viewModel.RememberApiKey = false;
        viewModel.BeginApiKeyEdit();
        viewModel.ApiKeyDraft = "new-key";
        // From here on a save never completes on its own, which simulates a slow credential store.
        _slowSave = new TaskCompletionSource();
        var save = viewModel.SaveApiKeyAsync();

        // Dispose runs on a worker thread; the bounded Wait fails the test if Dispose blocks on
        // the pending save, and afterwards completing the save must still let it report true.
        Assert.True(Task.Run(viewModel.Dispose).Wait(TimeSpan.FromSeconds(5)));
        _slowSave.SetResult();
        Assert.True(await save);
    }

    [Fact]
    public void PortalZpAttachmentsAreSavedIntoTheChosenFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(stubs.NewDataFolder(), "prilohy")).FullName;
        // The commands run in order because each needs the previous one: a certificate, then
        // mailboxes, then messages.
        using var provider = CreateProvider(("PortalZp:UsePilot", "true"));
        var viewModel = provider.GetRequiredService<MainViewModel>();
        Run(viewModel.SelectCertificateFromFileCommand);
        Run(viewModel.LoadPortalZpMailboxesCommand);
        Run(viewModel.LoadPortalZpMessagesCommand);

        // With no folder set, the dialog reports itself closed, so the download reports
        // cancellation instead of writing files.
        OpenFolderDialog.FolderToChoose = null;
        Run(viewModel.DownloadPortalZpAttachmentsCommand);
        Assert.Equal("Uložení souborů bylo zrušeno.", viewModel.PortalZpStatusText);
        OpenFolderDialog.FolderToChoose = folder;
        Run(viewModel.DownloadPortalZpAttachmentsCommand);

        Assert.Equal("Uloženo souborů: 1.", viewModel.PortalZpStatusText);
        Assert.Equal("obsah PILOT/SCHRANKA/1", File.ReadAllText(Path.Combine(folder, "protokol.txt")));
    }

    [Fact]
    public void FailedOperationIsWrittenIntoTheDailyLog()
    {
        string logFolder;
        // Port 1 on loopback refuses the connection; the log is read only after the provider is
        // disposed.
        using (var provider = CreateProvider(("VzpB2bApi:Url", "https://127.0.0.1:1/")))
        {
            var viewModel = provider.GetRequiredService<MainViewModel>();
            logFolder = provider.GetRequiredService<IDiagnosticsFolderService>().DiagnosticsFolderPath;
            Run(viewModel.SelectCertificateFromFileCommand);
            Run(viewModel.CheckVzpCertificateCommand);
            Assert.Equal("K produkční B2B bráně VZP se nepodařilo připojit.", viewModel.ResultMessage);
        }

        // The day's log is expected to be the only file in the diagnostics folder.
        Assert.Contains("Checking VZP B2B certificate status", File.ReadAllText(Directory.GetFiles(logFolder).Single()));
    }

    Task<string?> ICredentialStore.GetApiKeyAsync(CancellationToken cancellationToken) => Task.FromResult(_storedKey);

    /// <summary>
    /// The assignment runs inside FromResult, so without a pending slow save the key is stored
    /// before the completed task is returned.
    /// </summary>
    Task ICredentialStore.SaveApiKeyAsync(string apiKey, CancellationToken cancellationToken) => _slowSave?.Task ?? Task.FromResult(_storedKey = apiKey);

    Task ICredentialStore.DeleteApiKeyAsync(CancellationToken cancellationToken) => Task.FromResult(_storedKey = null);

    /// <summary>
    /// Picking from the Windows store is not exercised here, so reaching it fails the test.
    /// </summary>
    Task<SelectedCertificate?> ICertificatePicker.PickFromWindowsStoreAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>
    /// Uses the real CertificateService with the fixture's certificate password, so the view model
    /// receives a certificate with a private key.
    /// </summary>
    async Task<SelectedCertificate?> ICertificatePicker.PickFromFileAsync(CancellationToken cancellationToken)
        => await new CertificateService().LoadCertificateFromFileAsync(stubs.ClientCertificatePath, "heslo", cancellationToken);

    /// <summary>
    /// Registering this instance shares _storedKey and _slowSave with the test, and the singleton
    /// MainViewModel makes every resolve return the same view model.
    /// </summary>
    private ServiceProvider CreateProvider(params (string Key, string? Value)[] settings) => stubs.CreateServices(null, settings)
        .AddSingleton<ICredentialStore>(this)
        .AddSingleton<ICertificatePicker>(this)
        .AddSingleton<IPortalZpAttachmentSaver, PortalZpAttachmentSaver>()
        .AddSingleton<MainViewModel>()
        .BuildServiceProvider();

    /// <summary>
    /// Executes the command as a button does and waits until it can execute again.
    /// </summary>
    private static void Run(AsyncRelayCommand command)
    {
        command.Execute(null);
        // Fails the test if the command is still busy after thirty seconds.
        Assert.True(SpinWait.SpinUntil(() => command.CanExecute(null), TimeSpan.FromSeconds(30)));
    }
}
