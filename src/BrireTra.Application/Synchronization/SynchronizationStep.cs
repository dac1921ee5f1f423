namespace BrireTra.Application.Synchronization;

/// <summary>
/// Описывает этап выполнения процесса синхронизации.
/// </summary>
public enum SynchronizationStep
{
    /// <summary>
    /// Синхронизация запускается.
    /// </summary>
    Starting,

    /// <summary>
    /// Проверяется сертификат.
    /// </summary>
    ValidatingCertificate,

    /// <summary>
    /// Проверяется API-ключ Cybevio.
    /// </summary>
    ValidatingApiKey,

    /// <summary>
    /// Подключается к e-Recept.
    /// </summary>
    ConnectingToErecept,

    /// <summary>
    /// Получает данные из e-Recept.
    /// </summary>
    DownloadingErecept,

    /// <summary>
    /// Подключается к eŽádanka.
    /// </summary>
    ConnectingToEzadanka,

    /// <summary>
    /// Получает данные из eŽádanka.
    /// </summary>
    DownloadingEzadanka,

    /// <summary>
    /// Подключается к PortalZP.
    /// </summary>
    ConnectingToPortalZp,

    /// <summary>
    /// Получает данные из PortalZP.
    /// </summary>
    DownloadingPortalZp,

    /// <summary>
    /// Подготавливается итоговая выгрузка.
    /// </summary>
    PreparingUpload,

    /// <summary>
    /// Выгружается на сервер Cybevio.
    /// </summary>
    UploadingToCybevio,

    /// <summary>
    /// Выгрузка сохраняется для повторной отправки.
    /// </summary>
    QueueingUpload,

    /// <summary>
    /// Синхронизация завершена.
    /// </summary>
    Completed,

    /// <summary>
    /// Синхронизация завершилась ошибкой.
    /// </summary>
    Failed,

    /// <summary>
    /// Операция прервана пользователем.
    /// </summary>
    Cancelled
}
