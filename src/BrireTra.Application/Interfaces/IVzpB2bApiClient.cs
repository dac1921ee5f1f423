using System.Security.Cryptography.X509Certificates;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Представляет клиент B2B ВЗП.
/// </summary>
public interface IVzpB2bApiClient
{
    /// <summary>
    /// Получает состояние переданного клиентского сертификата.
    /// </summary>
    /// <param name="certificate">Клиентский сертификат с закрытым ключом.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task<VzpB2bCertificateStatusResult> GetCertificateStatusAsync(
        X509Certificate2 certificate,
        CancellationToken cancellationToken);
}
