using BrireTra.Application.Models;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Представляет очередь, которая хранит загрузки, не доставленные в Cybevio.
/// </summary>
public interface IUploadQueue
{
    /// <summary>
    /// Добавляет загрузку в очередь для повторной отправки.
    /// </summary>
    /// <param name="upload">Загрузка, которую требуется сохранить и отправить позже.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task EnqueueAsync(PendingUpload upload, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает описания загрузок, ожидающих повторной отправки.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task<IReadOnlyList<PendingUploadInfo>> GetPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Повторно отправляет все подготовленные загрузки в Cybevio.
    /// </summary>
    /// <param name="apiKey">API-ключ для повторной отправки.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task RetryPendingAsync(string apiKey, CancellationToken cancellationToken);
}
