using System.Text.Json.Serialization;

namespace BrireTra.Application.Models;

/// <summary>
/// Перечисляет итог попытки получить данные из внешнего источника.
/// </summary>
[JsonConverter(typeof(SourceTransferStatusJsonConverter))]
public enum SourceTransferStatus
{
    /// <summary>
    /// Данные получены.
    /// </summary>
    Success,

    /// <summary>
    /// Получение данных завершилось ошибкой.
    /// </summary>
    Failed
}
