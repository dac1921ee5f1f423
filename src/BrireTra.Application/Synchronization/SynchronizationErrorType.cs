namespace BrireTra.Application.Synchronization;

/// <summary>
/// Перечисляет классифицированные ошибки синхронизации.
/// </summary>
public enum SynchronizationErrorType
{
    /// <summary>
    /// Ошибки нет.
    /// </summary>
    None,

    /// <summary>
    /// Сертификат не указан.
    /// </summary>
    CertificateNotSelected,

    /// <summary>
    /// Сертификат недействителен.
    /// </summary>
    CertificateInvalid,

    /// <summary>
    /// У сертификата закончился срок действия.
    /// </summary>
    CertificateExpired,

    /// <summary>
    /// У сертификата отсутствует закрытый ключ.
    /// </summary>
    CertificateWithoutPrivateKey,

    /// <summary>
    /// Пароль от файла сертификата неверен.
    /// </summary>
    CertificatePasswordInvalid,

    /// <summary>
    /// e-Recept отклонил сертификат авторизации.
    /// </summary>
    EreceptAuthenticationFailed,

    /// <summary>
    /// e-Recept недоступен.
    /// </summary>
    EreceptUnavailable,

    /// <summary>
    /// e-Recept вернул ошибку обработки запроса.
    /// </summary>
    EreceptRequestFailed,

    /// <summary>
    /// eŽádanka отклонил сертификат авторизации.
    /// </summary>
    EzadankaAuthenticationFailed,

    /// <summary>
    /// eŽádanka недоступен.
    /// </summary>
    EzadankaUnavailable,

    /// <summary>
    /// eŽádanka вернул ошибку обработки запроса.
    /// </summary>
    EzadankaRequestFailed,

    /// <summary>
    /// PortalZP отклонил сертификат авторизации.
    /// </summary>
    PortalZpAuthenticationFailed,

    /// <summary>
    /// PortalZP недоступен.
    /// </summary>
    PortalZpUnavailable,

    /// <summary>
    /// PortalZP вернул ошибку обработки запроса.
    /// </summary>
    PortalZpRequestFailed,

    /// <summary>
    /// Cybevio отклонил API-ключ.
    /// </summary>
    CybevioApiKeyInvalid,

    /// <summary>
    /// Cybevio недоступен.
    /// </summary>
    CybevioUnavailable,

    /// <summary>
    /// Не удалось загрузить выбранные записи в Cybevio.
    /// </summary>
    CybevioUploadFailed,

    /// <summary>
    /// На компьютере пропала связь с сетью.
    /// </summary>
    NetworkUnavailable,

    /// <summary>
    /// Синхронизация прервана пользователем.
    /// </summary>
    OperationCancelled,

    /// <summary>
    /// Произошла неожиданная ошибка.
    /// </summary>
    UnexpectedError
}
