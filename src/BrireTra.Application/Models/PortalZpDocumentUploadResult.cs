/*
 * Records the outcome of one Portal ZP document upload. The factories keep success and failure
 * exclusive: a success has a document type and no failure, and a failure has the reverse.
 */
namespace BrireTra.Application.Models;

/// <summary>
/// Výsledek HTTP pokusu o nahrání jednoho dokumentu ZP do Cybevioa.
/// </summary>
public sealed record PortalZpDocumentUploadResult(
    bool IsSuccess,
    bool Duplicate,
    string? DocumentType,
    ExternalServiceFailure? Failure)
{
    public static PortalZpDocumentUploadResult Successful(
        bool duplicate,
        string documentType)
    {
        return new PortalZpDocumentUploadResult(
            IsSuccess: true,
            Duplicate: duplicate,
            DocumentType: documentType,
            Failure: null);
    }

    public static PortalZpDocumentUploadResult Failed(
        ExternalServiceFailure failure)
    {
        // A null failure throws ArgumentNullException, so every failed result carries a reason,
        // and Duplicate is always false.
        return new PortalZpDocumentUploadResult(
            IsSuccess: false,
            Duplicate: false,
            DocumentType: null,
            Failure: failure ?? throw new ArgumentNullException(nameof(failure)));
    }
}
