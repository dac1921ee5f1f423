using BrireTra.Application.Models;

namespace BrireTra.App.Services;

/// <summary>
/// Saves downloaded Portál ZP attachments into a folder the user chooses.
/// </summary>
public interface IPortalZpAttachmentSaver
{
    /// <summary>
    /// Null when the user closes the folder dialog.
    /// </summary>
    Task<PortalZpAttachmentSaveResult?> SaveAsync(
        IReadOnlyList<PortalZpAttachmentInfo> attachments,
        CancellationToken cancellationToken);
}

/// <summary>
/// The chosen folder and the files written into it.
/// </summary>
public sealed record PortalZpAttachmentSaveResult(string FolderPath, IReadOnlyList<string> FilePaths);
