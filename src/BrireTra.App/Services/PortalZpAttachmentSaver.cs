using System.IO;
using BrireTra.Application.Models;
using Microsoft.Win32;

namespace BrireTra.App.Services;

/// <summary>
/// Asks for a folder and writes each attachment there under its bare file name.
/// </summary>
public sealed class PortalZpAttachmentSaver : IPortalZpAttachmentSaver
{
    public async Task<PortalZpAttachmentSaveResult?> SaveAsync(
        IReadOnlyList<PortalZpAttachmentInfo> attachments,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        var dialog = new OpenFolderDialog { Title = "Vyberte složku pro uložení příloh" };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var filePaths = new List<string>();
        foreach (var attachment in attachments)
        {
            // Only the bare name is used, so a name from the server cannot point outside the folder.
            var filePath = Path.Combine(dialog.FolderName, Path.GetFileName(attachment.Name));
            await File.WriteAllBytesAsync(filePath, attachment.Content, cancellationToken);
            filePaths.Add(filePath);
        }

        return new PortalZpAttachmentSaveResult(dialog.FolderName, filePaths);
    }
}
