namespace BrireTra.Application.Synchronization;

/// <summary>
/// Содержит коды причин сбоя при работе с внешними источниками.
/// </summary>
public static class SourceErrorCodes
{
    /// <summary>
    /// Внешний источник недоступен.
    /// </summary>
    public const string SourceUnavailable = "SOURCE_UNAVAILABLE";

    /// <summary>
    /// Источник отклонил сертификат авторизации.
    /// </summary>
    public const string AuthenticationFailed = "SOURCE_AUTHENTICATION_FAILED";

    /// <summary>
    /// Источник вернул ошибку обработки запроса.
    /// </summary>
    public const string RequestFailed = "SOURCE_REQUEST_FAILED";

    /// <summary>
    /// Источник не ответил в отведённое время.
    /// </summary>
    public const string Timeout = "SOURCE_TIMEOUT";

    /// <summary>
    /// Источник временно ограничил обращения.
    /// </summary>
    public const string RateLimited = "SOURCE_RATE_LIMITED";

    /// <summary>
    /// Пропала связь с сетью.
    /// </summary>
    public const string NetworkUnavailable = "NETWORK_UNAVAILABLE";

    /// <summary>
    /// Защищённое соединение с источником не установлено.
    /// </summary>
    public const string TlsFailed = "TLS_FAILED";
}
