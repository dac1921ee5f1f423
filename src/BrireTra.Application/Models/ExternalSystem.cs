namespace BrireTra.Application.Models;

/// <summary>
/// Перечисляет внешние системы, с которыми работает синхронизация.
/// </summary>
public enum ExternalSystem
{
    /// <summary>
    /// e-Recept.
    /// </summary>
    Erecept,

    /// <summary>
    /// eŽádanka.
    /// </summary>
    Ezadanka,

    /// <summary>
    /// PortalZP.
    /// </summary>
    PortalZp,

    /// <summary>
    /// Cybevio.
    /// </summary>
    Cybevio
}
