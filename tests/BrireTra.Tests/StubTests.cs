/*
 * Runs the synchronization service end to end through the dependency injection composition against
 * the stub server. It covers interval filtering, queueing by failure kind, certificate refusal,
 * demo and mocked uploads, and batch files. The server is shared by the whole collection, so each
 * test finds its own upload in CybevioUploads by transfer id. Tests that need shared files pass
 * one data folder to several providers.
 */
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Synchronization;
using Microsoft.Extensions.DependencyInjection;

namespace BrireTra.Tests;

[Collection(nameof(StubFixture))]
public sealed class StubTests(StubFixture stubs)
{
    [Fact]
    public async Task TransferSendsRecordsOfTheIntervalToCybevioInOneRequest()
    {
        using var provider = stubs.CreateProvider();
        // This time lies between the two prescription changes and before the eZadanka record, so
        // one record from each source is sent.
        provider.GetRequiredService<IUserSettingsStore>().Save(new UserSettings { LastSuccessfulTransferUtc = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero) });
        // Used here only to collect progress reports.
        var progress = new FakeServices();

        var result = await provider.GetRequiredService<ISynchronizationService>()
            .SynchronizeAsync(new(stubs.ClientCertificate, StubFixture.ApiKey), progress, CancellationToken.None);

        Assert.True(result.IsSuccess, result.UserMessage);
        Assert.Equal((1, 1), (result.EreceptRecordCount, result.EzadankaRecordCount));
        // Matched by transfer id because other tests upload to the same server.
        var received = stubs.Server.CybevioUploads.Single(upload => upload.GetProperty("transferId").GetGuid() == result.TransferId);
        Assert.Equal("ER-2", received.GetProperty("erecept").GetProperty("records")[0].GetProperty("payload").GetProperty("id").GetString());
        Assert.Equal("success", received.GetProperty("ezadanka").GetProperty("status").GetString());
        Assert.Equal((SynchronizationStep.Completed, 100), (progress.Progress[^1].Step, progress.Progress[^1].Percent));
    }

    [Fact]
    public async Task RefusedKeyIsNotQueuedButUnreachableCybevioIsQueuedAndRetried()
    {
        // All three providers use this folder, so the transfer queued by `unreachable` is what
        // `reachable` reads and retries.
        var dataFolder = stubs.NewDataFolder();
        using var refusing = stubs.CreateProvider(dataFolder);
        // Nothing listens on loopback port 1, so the upload connection fails.
        using var unreachable = stubs.CreateProvider(dataFolder, ("CybevioApi:BaseUrl", "https://127.0.0.1:1/cybevio/"));
        using var reachable = stubs.CreateProvider(dataFolder);
        var queue = reachable.GetRequiredService<IUploadQueue>();

        // The server refuses the wrong key; the run maps that to CybevioApiKeyInvalid and queues
        // nothing.
        var refused = await refusing.GetRequiredService<ISynchronizationService>()
            .SynchronizeAsync(new(stubs.ClientCertificate, "wrong-key"), null, CancellationToken.None);
        var queued = await unreachable.GetRequiredService<ISynchronizationService>()
            .SynchronizeAsync(new(stubs.ClientCertificate, StubFixture.ApiKey), null, CancellationToken.None);
        var pending = Assert.Single(await queue.GetPendingAsync());
        // The retry reaches the real server with the accepted key, and the queue is empty
        // afterwards.
        await queue.RetryPendingAsync(StubFixture.ApiKey, CancellationToken.None);

        Assert.Equal((SynchronizationErrorType.CybevioApiKeyInvalid, false), (refused.ErrorType, refused.WasQueued));
        Assert.Equal((SynchronizationErrorType.NetworkUnavailable, true), (queued.ErrorType, queued.WasQueued));
        Assert.Equal(queued.TransferId, pending.TransferId);
        Assert.Empty(await queue.GetPendingAsync());
        Assert.Contains(stubs.Server.CybevioUploads, upload => upload.GetProperty("transferId").GetGuid() == queued.TransferId);
    }

    [Fact]
    public async Task EreceptRefusesUnknownCertificateAndFailedHealthCheck()
    {
        using var provider = stubs.CreateProvider();
        // A path the server does not serve, so the eRecept client gets 404, which maps to
        // BadRequest.
        using var missing = stubs.CreateProvider(null, ("EreceptApi:BaseUrl", stubs.Server.BaseUrl + "nowhere/"));
        using var unknown = FakeServices.CreateCertificate();
        var context = new DownloadContext(Guid.NewGuid(), DateTimeOffset.UtcNow);

        var refused = await provider.GetRequiredService<IEreceptApiClient>().DownloadDataAsync(unknown, context, CancellationToken.None);
        var unhealthy = await missing.GetRequiredService<IEreceptApiClient>().DownloadDataAsync(stubs.ClientCertificate, context, CancellationToken.None);

        Assert.Equal((ServiceFailureKind.AuthenticationFailed, 401), (refused.Failure!.Kind, refused.Failure.StatusCode));
        Assert.Equal((ServiceFailureKind.BadRequest, 404), (unhealthy.Failure!.Kind, unhealthy.Failure.StatusCode));
    }

    [Fact]
    public async Task VzpAcceptsTheIssuedCertificateAndRefusesOthers()
    {
        using var provider = stubs.CreateProvider();
        using var unknown = FakeServices.CreateCertificate();
        var client = provider.GetRequiredService<IVzpB2bApiClient>();

        var known = await client.GetCertificateStatusAsync(stubs.ClientCertificate, CancellationToken.None);
        var refused = await client.GetCertificateStatusAsync(unknown, CancellationToken.None);

        Assert.True(known.IsSuccess);
        Assert.Equal((false, 401), (refused.IsSuccess, refused.StatusCode));
    }

    [Fact]
    public async Task MockedUploadRecordsNothingSoARealTransferSendsItLater()
    {
        var dataFolder = stubs.NewDataFolder();
        // The batch folder sits inside the shared data folder and holds one JSON file, named by
        // the id in N format, whose body is only that transfer id.
        var batchFolder = Path.Combine(dataFolder, "batches");
        var batchId = Guid.NewGuid();
        var batchFile = $"{batchId:N}.json";
        Directory.CreateDirectory(batchFolder);
        File.WriteAllText(Path.Combine(batchFolder, batchFile), $$"""{ "transferId": "{{batchId}}" }""");
        (string, string?)[] portalZp = [("PortalZp:Enabled", "true"), ("PortalZp:UsePilot", "true")];
        // The spread joins the PortalZp settings with the demo settings, which mock the upload
        // with no delay.
        using var mocked = stubs.CreateProvider(dataFolder, [.. portalZp, ("Demo:MockCybevioUpload", "true"), ("Demo:SimulatedDelayMilliseconds", "0")]);
        using var real = stubs.CreateProvider(dataFolder, portalZp);
        // Saved in the shared folder, so the mocked run that follows also sees batch upload turned
        // on.
        real.GetRequiredService<IUserSettingsStore>().Save(new UserSettings { UploadBatchesFromFolder = true, BatchUploadFolder = batchFolder });
        const string document = "PILOT/SCHRANKA/SCHRANKA/1/protokol.txt";

        // The key is not one the server accepts.
        await mocked.GetRequiredService<ISynchronizationService>().SynchronizeAsync(new(stubs.ClientCertificate, "any-key"), null, CancellationToken.None);
        // After the mocked run there is no registry entry, no watermark and the batch file is
        // still in place.
        Assert.False(await real.GetRequiredService<IPortalZpUploadRegistry>().ContainsAsync(document, CancellationToken.None));
        Assert.Null(await real.GetRequiredService<IPortalZpSynchronizationStateStore>().GetWatermarkAsync("PILOT", "SCHRANKA", CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(batchFolder, batchFile)));
        var result = await real.GetRequiredService<ISynchronizationService>()
            .SynchronizeAsync(new(stubs.ClientCertificate, StubFixture.ApiKey), null, CancellationToken.None);

        Assert.Equal((true, 1), (result.IsSuccess, result.PortalZpDocumentCount));
        Assert.True(await real.GetRequiredService<IPortalZpUploadRegistry>().ContainsAsync(document, CancellationToken.None));
        // The real run moves a sent batch file into the "odeslano" subfolder.
        Assert.True(File.Exists(Path.Combine(batchFolder, "odeslano", batchFile)));
        Assert.Contains(stubs.Server.CybevioUploads, upload => upload.GetProperty("transferId").GetGuid() == batchId);
    }

    [Fact]
    public async Task DemoModeWithMockedUploadCallsNoServer()
    {
        // The eRecept and upload URLs point at a closed port, so a successful run means neither
        // was contacted. The eZadanka URL still points at the stub server.
        using var provider = stubs.CreateProvider(
            null,
            ("Demo:Enabled", "true"),
            ("Demo:MockCybevioUpload", "true"),
            ("Demo:SimulatedDelayMilliseconds", "0"),
            ("CybevioApi:BaseUrl", "https://127.0.0.1:1/"),
            ("EreceptApi:BaseUrl", "https://127.0.0.1:1/"));

        var result = await provider.GetRequiredService<ISynchronizationService>()
            .SynchronizeAsync(new(stubs.ClientCertificate, "any-key"), null, CancellationToken.None);

        Assert.True(result.IsSuccess, result.UserMessage);
        // Counts of 1 and 1 do not come from the fixture files, since erecept.json holds two
        // records. The server id is "mock-" plus the transfer id in N format.
        Assert.Equal((1, 1, $"mock-{result.TransferId:N}"), (result.EreceptRecordCount, result.EzadankaRecordCount, result.ServerTransferId));
    }
}
