/*
 * Runs the real PortalZp client and the synchronization service against the stub server from the
 * shared fixture. The fixture writes three new messages: PILOT/SCHRANKA/1, PILOT/OSTATNI/1 and
 * 201/VYU_PROTOKOL/1. Settings passed to CreateProvider pick the pilot gateway, an attachment size
 * limit or the unsigned-response policy. The whole collection shares one server, and downloading
 * attachments marks a message as read there.
 */
using System.Net;
using System.Text;
using BrireTra.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace BrireTra.Tests;

[Collection(nameof(StubFixture))]
public sealed class PortalZpTests(StubFixture stubs)
{
    [Fact]
    public async Task MailboxesAreFilteredByTokensWithTheirCounts()
    {
        // The fixture also holds an OSTATNI mailbox, yet only SCHRANKA comes back.
        using var provider = stubs.CreateProvider(null, ("PortalZp:UsePilot", "true"));

        var mailboxes = await provider.GetRequiredService<IPortalZpApiClient>().GetMailboxesAsync(stubs.ClientCertificate, "PILOT", CancellationToken.None);

        var mailbox = Assert.Single(mailboxes);
        Assert.Equal(("SCHRANKA", "1"), (mailbox.Id, mailbox.Total));
    }

    [Fact]
    public async Task SignedMessageListLosesReadMessageAndAttachmentsKeepTheirBytes()
    {
        using var provider = stubs.CreateProvider();
        // A 5-byte limit against the 24-byte attachment "obsah 201/VYU_PROTOKOL/1", so this client
        // throws InvalidDataException.
        using var limited = stubs.CreateProvider(null, ("PortalZp:MaximumAttachmentBytes", "5"));
        var client = provider.GetRequiredService<IPortalZpApiClient>();

        var before = await client.GetMessagesAsync(stubs.ClientCertificate, "201", "VYU_PROTOKOL", true, CancellationToken.None);
        // The refused download runs before the full one, which still finds the message and its
        // attachment.
        await Assert.ThrowsAsync<InvalidDataException>(() => limited.GetRequiredService<IPortalZpApiClient>()
            .DownloadAttachmentsAsync(stubs.ClientCertificate, "201", before[0].Id, CancellationToken.None));
        var attachments = await client.DownloadAttachmentsAsync(stubs.ClientCertificate, "201", before[0].Id, CancellationToken.None);
        // After the attachments are downloaded, the new-messages list for the mailbox is empty.
        var after = await client.GetMessagesAsync(stubs.ClientCertificate, "201", "VYU_PROTOKOL", true, CancellationToken.None);

        Assert.Equal(["vyuctovani.txt"], Assert.Single(before).AttachmentNames);
        // Taken from uploadedAtUtc in the fixture's message.json.
        Assert.Equal(new DateTimeOffset(2026, 6, 1, 7, 0, 0, TimeSpan.Zero), before[0].UploadedAtUtc);
        Assert.Equal("obsah 201/VYU_PROTOKOL/1", Encoding.UTF8.GetString(Assert.Single(attachments).Content));
        Assert.Empty(after);
    }

    [Fact]
    public async Task UnsignedPilotListNeedsItToBeAllowed()
    {
        using var allowed = stubs.CreateProvider(null, ("PortalZp:UsePilot", "true"));
        // The allowed provider does not set AllowUnsignedPilotResponses, so its default permits
        // unsigned pilot lists.
        using var refused = stubs.CreateProvider(null, ("PortalZp:UsePilot", "true"), ("PortalZp:AllowUnsignedPilotResponses", "false"));

        var messages = await allowed.GetRequiredService<IPortalZpApiClient>()
            .GetMessagesAsync(stubs.ClientCertificate, "PILOT", "SCHRANKA", false, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => refused.GetRequiredService<IPortalZpApiClient>()
            .GetMessagesAsync(stubs.ClientCertificate, "PILOT", "SCHRANKA", false, CancellationToken.None));

        Assert.Single(messages);
    }

    [Fact]
    public async Task UnknownCertificateGetsUnauthorized()
    {
        using var provider = stubs.CreateProvider();
        // A freshly made certificate the server never issued, so the gateway answers 401.
        using var unknown = FakeServices.CreateCertificate();

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IPortalZpApiClient>()
            .GetMailboxesAsync(unknown, "201", CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
    }

    [Fact]
    public async Task TransferSendsNewPortalZpDocumentsOnce()
    {
        using var provider = stubs.CreateProvider(null, ("PortalZp:Enabled", "true"), ("PortalZp:UsePilot", "true"));
        var service = provider.GetRequiredService<ISynchronizationService>();

        // Both runs use the same provider and data folder, so the registry entry written by the
        // first run keeps the second from sending the document again.
        var first = await service.SynchronizeAsync(new(stubs.ClientCertificate, StubFixture.ApiKey), null, CancellationToken.None);
        var second = await service.SynchronizeAsync(new(stubs.ClientCertificate, StubFixture.ApiKey), null, CancellationToken.None);

        Assert.True(first.IsSuccess, first.UserMessage);
        Assert.Equal((1, 0), (first.PortalZpDocumentCount, second.PortalZpDocumentCount));
        Assert.True(await provider.GetRequiredService<IPortalZpUploadRegistry>()
            .ContainsAsync("PILOT/SCHRANKA/SCHRANKA/1/protokol.txt", CancellationToken.None));
    }
}
