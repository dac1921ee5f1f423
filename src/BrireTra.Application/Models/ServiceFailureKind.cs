namespace BrireTra.Application.Models;

/// <summary>
/// Категоризует причину отказа операции с внешним сервисом.
/// </summary>
public enum ServiceFailureKind
{
    /// <summary>
    /// Внешний сервис отклонил сертификат авторизации.
    /// </summary>
    AuthenticationFailed,

    /// <summary>
    /// Сервер Cybevio отклонил API-ключ.
    /// </summary>
    ApiKeyInvalid,

    /// <summary>
    /// Внешний сервис отклонил запрос как неверный.
    /// </summary>
    BadRequest,

    /// <summary>
    /// Сервис не ответил в отведённое время.
    /// </summary>
    Timeout,

    /// <summary>
    /// Внешний сервис временно ограничил обращения.
    /// </summary>
    RateLimited,

    /// <summary>
    /// Внешний сервис временно недоступен.
    /// </summary>
    Unavailable,

    /// <summary>
    /// На компьютере пропала связь с сетью.
    /// </summary>
    Network,

    /// <summary>
    /// Не удалось определить адрес внешнего сервиса.
    /// </summary>
    Dns,

    /// <summary>
    /// Защищённое соединение с внешним сервисом не установлено.
    /// </summary>
    Tls,

    /// <summary>
    /// Обращение к внешнему сервису вернуло ошибку.
    /// </summary>
    RequestFailed,

    /// <summary>
    /// Операция прервана пользователем.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Сбой не удалось отнести к известной категории.
    /// </summary>
    Unknown
}
