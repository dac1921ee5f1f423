/*
 * Declares the Portal ZP calls, each made for one insurance company with the given certificate.
 * Mailboxes are listed first, then the messages of one mailbox, then the attachments of one
 * message. Ids from the earlier calls feed the later ones.
 */
using System.Security.Cryptography.X509Certificates;
using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Klient pro Portál ZP.
///
/// Pro každou pojišťovnu se načítají schránky, zprávy a jejich přílohy.
/// </summary>
public interface IPortalZpApiClient
{
    Task<IReadOnlyList<PortalZpMailboxInfo>> GetMailboxesAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        CancellationToken cancellationToken);

    /// <summary>
    /// onlyNewMessages narrows the listing, and its exact filter rests with the implementation.
    /// </summary>
    Task<IReadOnlyList<PortalZpMessageInfo>> GetMessagesAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        string mailboxId,
        bool onlyNewMessages,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<PortalZpAttachmentInfo>> DownloadAttachmentsAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        string messageId,
        CancellationToken cancellationToken);
}
