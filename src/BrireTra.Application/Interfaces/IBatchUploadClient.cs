namespace BrireTra.Application.Interfaces;

/// <summary>
/// Kontrakt pro nahrání souboru dávky do Cybevioa.
/// </summary>
public interface IBatchUploadClient
{
    /// <summary>
    /// Returns only a success flag; failure details are not propagated.
    /// </summary>
    Task<bool> UploadAsync(
        string fileName,
        byte[] content,
        string apiKey,
        CancellationToken cancellationToken);
}
