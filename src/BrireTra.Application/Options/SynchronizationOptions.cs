namespace BrireTra.Application.Options;

/// <summary>
/// Options that control synchronization transfer behavior.
/// </summary>
public sealed class SynchronizationOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "Synchronization";

    /// <summary>
    /// Maximum time for one HTTP request.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Allows a transfer result to contain successfully uploaded source records
    /// together with systems that failed. The default keeps transfers atomic.
    /// </summary>
    public bool AllowPartialUpload { get; set; }

    /// <summary>
    /// Queues failed transfers for a later retry.
    /// </summary>
    public bool QueueFailedUploads { get; set; } = true;
}
