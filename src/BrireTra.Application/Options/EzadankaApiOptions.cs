namespace BrireTra.Application.Options;

/// <summary>
/// Configuration options for the e-ZadankA external API client.
/// </summary>
public sealed class EzadankaApiOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "EzadankaApi";

    /// <summary>
    /// Base URL for the e-ZadankA API.
    /// </summary>
    public string BaseUrl { get; set; } = "https://example-ezadanka-api.cz/";

    /// <summary>
    /// Relative path used for a lightweight connection check.
    /// Leave empty to test authentication only.
    /// </summary>
    public string HealthCheckPath { get; set; } = string.Empty;
}
