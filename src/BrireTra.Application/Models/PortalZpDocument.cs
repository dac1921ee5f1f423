namespace BrireTra.Application.Models;

/// <summary>
/// Data returned by Portal ZP before Lorbenia AddMessages mapping.
/// </summary>
public sealed record PortalZpDocument(
    string SourceDocumentId,
    string InsuranceCompany,
    string MailboxId,
    string MessageId,
    string FileName,
    byte[] Content);
