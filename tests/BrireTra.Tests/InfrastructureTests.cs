/*
 * Exercises the infrastructure's certificate service, file-backed upload queue and settings, state
 * and registry stores against real files. xUnit builds a new instance for each test, so each test
 * gets its own temporary folder, which Dispose deletes. One test writes to the current user's
 * personal certificate store and removes its certificate in a finally block. The queue test uses
 * FakeServices as the upload client to decide which pending transfers succeed.
 */
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Infrastructure.Certificates;
using BrireTra.Infrastructure.Storage;

namespace BrireTra.Tests;

public sealed class InfrastructureTests : IDisposable
{
    /// <summary>
    /// Created in the constructor, so each test starts with an empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brireTra-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task CertificateFileOpensOnlyWithItsPassword()
    {
        using var certificate = FakeServices.CreateCertificate();
        var path = Path.Combine(_folder, "user.pfx");
        // The pfx is exported with password "heslo". The other password, "jine", must be refused
        // with PasswordInvalid.
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "heslo"));
        var service = new CertificateService();

        using var loaded = await service.LoadCertificateFromFileAsync(path, "heslo", CancellationToken.None);
        var refused = await Assert.ThrowsAsync<CertificateLoadException>(() => service.LoadCertificateFromFileAsync(path, "jine", CancellationToken.None));

        // Comparing tuples checks three values in one assert.
        Assert.Equal((certificate.Thumbprint, CertificateSource.File, true), (loaded.Info.Thumbprint, loaded.Source, loaded.Info.HasPrivateKey));
        Assert.Equal(CertificateValidationFailure.PasswordInvalid, refused.Failure);
    }

    [Fact]
    public async Task StoreCertificateIsListedAndLoadedByThumbprint()
    {
        using var certificate = FakeServices.CreateCertificate();
        // Adds to CurrentUser\My. The finally block removes the certificate even when an assert
        // fails.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            var service = new CertificateService();

            var listed = Assert.Single(await service.GetCertificatesFromStoreAsync(CancellationToken.None), info => info.Thumbprint == certificate.Thumbprint);
            using var loaded = await service.LoadCertificateFromStoreAsync(certificate.Thumbprint, CancellationToken.None);

            // The display name comes from the CN. A self-signed certificate is listed as Invalid.
            Assert.Equal(("BrireTra Test", CertificateStatus.Invalid), (listed.DisplayName, listed.Status));
            Assert.Equal((CertificateSource.WindowsStore, true), (loaded.Source, loaded.Certificate.HasPrivateKey));
        }
        finally
        {
            store.Remove(certificate);
        }
    }

    [Fact]
    public void CertificateValidationReportsExpiryMissingKeyAndUntrustedChain()
    {
        var service = new CertificateService();
        using var expired = FakeServices.CreateCertificate(DateTimeOffset.UtcNow.AddDays(-1));
        using var current = FakeServices.CreateCertificate();
        // Loading only RawData gives the same certificate without a private key.
        using var withoutKey = X509CertificateLoader.LoadCertificate(current.RawData);

        Assert.Equal(CertificateValidationFailure.Expired, service.ValidateCertificate(expired).Failure);
        Assert.Equal(CertificateValidationFailure.WithoutPrivateKey, service.ValidateCertificate(withoutKey).Failure);
        // The current certificate has a key and valid dates, so its Invalid status comes from its
        // self-signed chain.
        Assert.Equal(CertificateStatus.Invalid, service.ValidateCertificate(current).Status);
    }

    [Fact]
    public async Task RetryDropsSentUploadsAndKeepsFailedOnesWithAttemptAndError()
    {
        var failing = Guid.NewGuid();
        // Only the transfer with the `failing` id gets Unavailable; every other upload succeeds.
        var fakes = new FakeServices
        {
            Upload = request => request.TransferId == failing
                ? CybevioUploadResult.Failed(new ExternalServiceFailure(ServiceFailureKind.Unavailable))
                : CybevioUploadResult.Successful("server")
        };
        // The queue is given the fakes as its upload client, so RetryPendingAsync goes through
        // FakeServices.UploadAsync and its Upload delegate.
        var queue = new UploadQueue(Path.Combine(_folder, "queue"), fakes);
        await queue.EnqueueAsync(FakeServices.Pending(failing), CancellationToken.None);
        await queue.EnqueueAsync(FakeServices.Pending(Guid.NewGuid()), CancellationToken.None);

        await queue.RetryPendingAsync("key", CancellationToken.None);

        // The sent upload is dropped and the failed one stays, with one attempt. Its record count
        // of 1 is the single prescription from Pending.
        var pending = Assert.Single(await queue.GetPendingAsync());
        Assert.Equal((failing, 1, 1), (pending.TransferId, pending.AttemptCount, pending.EreceptRecordCount));
        // Exactly one file remains in the queue folder. Its raw JSON text must hold the camelCase
        // lastErrorCode with the failure kind's name.
        Assert.Contains("\"lastErrorCode\":\"Unavailable\"", File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "queue")).Single()));
    }

    [Fact]
    public async Task StoresKeepWhatTheyWereGivenAcrossInstances()
    {
        var watermark = DateTimeOffset.UtcNow;
        new UserSettingsStore(_folder).Save(new UserSettings { LastSuccessfulTransferUtc = watermark, BatchUploadFolder = "C:\\davky" });
        await new PortalZpSynchronizationStateStore(Path.Combine(_folder, "state.json")).SetWatermarkAsync("201", "BOX", watermark, CancellationToken.None);
        await new PortalZpUploadRegistry(Path.Combine(_folder, "registry.json")).MarkUploadedAsync("201/BOX/1/a.pdf", CancellationToken.None);

        // New instances read back from disk, so equal values show the data was persisted, not held
        // in memory.
        var settings = new UserSettingsStore(_folder).Load();
        var state = new PortalZpSynchronizationStateStore(Path.Combine(_folder, "state.json"));
        var registry = new PortalZpUploadRegistry(Path.Combine(_folder, "registry.json"));

        Assert.Equal((watermark, "C:\\davky"), (settings.LastSuccessfulTransferUtc, settings.BatchUploadFolder));
        Assert.Equal(watermark, await state.GetWatermarkAsync("201", "BOX", CancellationToken.None));
        // Another mailbox of the same insurer has no watermark, because the mailbox is part of the
        // key.
        Assert.Null(await state.GetWatermarkAsync("201", "OTHER", CancellationToken.None));
        Assert.True(await registry.ContainsAsync("201/BOX/1/a.pdf", CancellationToken.None));
        Assert.False(await registry.ContainsAsync("201/BOX/1/b.pdf", CancellationToken.None));
    }
}
