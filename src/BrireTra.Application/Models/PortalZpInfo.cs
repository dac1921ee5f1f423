namespace BrireTra.Application.Models;

/// <summary>
/// Mailbox row consumed by the portal service. Exposes the four fields the portal reads
/// (<c>Id</c>, <c>Name</c>, <c>Total</c>, <c>New</c>).
/// </summary>
/// <param name="Id">mailbox identifier (server-side folder id)</param>
/// <param name="Name">mailbox display name</param>
/// <param name="Total">total messages in the mailbox</param>
/// <param name="New">count of unread messages</param>
public sealed record PortalZpMailboxInfo(
    string Id,
    string Name,
    string Total,
    string New);

/// <summary>
/// Message row consumed by the portal service. The <paramref name="Id"/> here is the
/// <b>server folder path</b> under the attachment storage root.
/// </summary>
/// <param name="Id">server folder path holding the processed attachments</param>
/// <param name="Date">human-readable date string</param>
/// <param name="Subject">message subject line</param>
/// <param name="AttachmentNames">names of files under <paramref name="Id"/></param>
/// <param name="UploadedAtUtc">UTC timestamp of when the message was uploaded, or <c>null</c> when unknown</param>
public sealed record PortalZpMessageInfo(
    string Id,
    string Date,
    string Subject,
    IReadOnlyList<string> AttachmentNames,
    DateTimeOffset? UploadedAtUtc = null);

/// <summary>
/// Attachment carried back to the portal with its raw bytes.
/// </summary>
/// <param name="Name">bare file name</param>
/// <param name="Content">binary content of the attachment</param>
public sealed record PortalZpAttachmentInfo(
    string Name,
    byte[] Content);
