/*
 * Stores each transfer that failed to reach Cybevio as its own JSON file, named by its transfer
 * id. Every read goes through ReadAll, which loads all the files and sorts them by enqueue time,
 * so both the listing and the retries run oldest first. RetryPendingAsync sends the uploads one
 * after another through the Cybevio client. It deletes a file once its upload succeeds, and
 * otherwise rewrites the file with one more attempt and the kind of failure.
 */
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;

namespace BrireTra.Infrastructure.Storage;

/// <summary>
/// The transfers that did not reach Cybevio, one JSON file each in the queue folder.
/// </summary>
public sealed class UploadQueue : IUploadQueue
{
    private readonly string _folderPath;
    private readonly ICybevioApiClient _cybevioApiClient;

    public UploadQueue(string folderPath, ICybevioApiClient cybevioApiClient)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        _folderPath = folderPath;
        _cybevioApiClient = cybevioApiClient ?? throw new ArgumentNullException(nameof(cybevioApiClient));
    }

    public Task EnqueueAsync(PendingUpload upload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);
        // The file name comes from the transfer id, so enqueuing the same transfer again replaces
        // its file instead of adding a second one.
        JsonFile.Write(FilePath(upload.Request.TransferId), upload);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PendingUploadInfo>> GetPendingAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<PendingUploadInfo> pending = ReadAll()
            .Select(entry => entry.Upload)
            .Select(upload => new PendingUploadInfo(
                upload.Request.TransferId,
                upload.Request.CreatedAtUtc,
                upload.EnqueuedAtUtc,
                upload.Request.Erecept.Records.Count,
                upload.Request.Ezadanka.Records.Count,
                upload.AttemptCount))
            .ToArray();
        return Task.FromResult(pending);
    }

    /// <summary>
    /// A sent upload leaves the queue; a failed one stays with its attempt count and last failure.
    /// </summary>
    public async Task RetryPendingAsync(string apiKey, CancellationToken cancellationToken)
    {
        // ReadAll returns a finished array, so deleting or rewriting files inside the loop does
        // not disturb it. An exception from the client ends the pass and leaves the later uploads
        // untried.
        foreach (var (path, upload) in ReadAll())
        {
            var result = await _cybevioApiClient.UploadAsync(upload.Request, apiKey, cancellationToken);
            if (result.IsSuccess)
            {
                File.Delete(path);
                continue;
            }

            // A result without a Failure stores a null error code.
            JsonFile.Write(path, upload with
            {
                AttemptCount = upload.AttemptCount + 1,
                LastErrorCode = result.Failure?.Kind.ToString()
            });
        }
    }

    private IEnumerable<(string Path, PendingUpload Upload)> ReadAll()
    {
        if (!Directory.Exists(_folderPath))
        {
            // Without the folder, nothing is pending and a retry sends nothing.
            return [];
        }

        return Directory.GetFiles(_folderPath, "*.json")
            .Select(path => (path, JsonFile.Read<PendingUpload?>(path, null)!))
            .OrderBy(entry => entry.Item2.EnqueuedAtUtc)
            .ToArray();
    }

    /// <summary>
    /// The "N" format writes the id as 32 hex digits without hyphens.
    /// </summary>
    private string FilePath(Guid transferId) => Path.Combine(_folderPath, $"{transferId:N}.json");
}
