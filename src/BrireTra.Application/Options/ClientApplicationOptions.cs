namespace BrireTra.Application.Options;

/// <summary>
/// Metadata sent in the common client-application part of the communication contract.
/// </summary>
public sealed class ClientApplicationOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "ClientApplication";

    /// <summary>
    /// Logical client application name.
    /// </summary>
    public string Name { get; set; } = "BrireTra";

    /// <summary>
    /// Application version sent in the transfer header.
    /// </summary>
    public string Version { get; set; } = "1.1.0";

    /// <summary>
    /// Communication schema version used by Lorbenia.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.1";
}
