namespace BrireTra.Application.Interfaces;

/// <summary>
/// Udržuje dolní hranici pro sběr zpráv Portálu ZP po jednotlivých schránkách.
/// </summary>
public interface IPortalZpSynchronizationStateStore
{
    /// <summary>
    /// Null means the mailbox has no recorded lower bound yet.
    /// </summary>
    Task<DateTimeOffset?> GetWatermarkAsync(
        string insuranceCompany,
        string mailboxId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by insurer and mailbox together, since mailbox identifiers are scoped to an insurer.
    /// </summary>
    Task SetWatermarkAsync(
        string insuranceCompany,
        string mailboxId,
        DateTimeOffset watermarkUtc,
        CancellationToken cancellationToken);
}
