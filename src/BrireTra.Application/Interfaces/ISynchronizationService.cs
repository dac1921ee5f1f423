using BrireTra.Application.Synchronization;

namespace BrireTra.Application.Interfaces;

/// <summary>
/// Jednorázové spuštění synchronizace.
///
/// Stav běhu je předán ve výsledku.
/// </summary>
public interface ISynchronizationService
{
    /// <summary>
    /// Failures are reported through the result; progress may be null.
    /// </summary>
    Task<SynchronizationResult> SynchronizeAsync(
        SynchronizationRequest request,
        IProgress<SynchronizationProgress>? progress,
        CancellationToken cancellationToken);
}
