namespace BrireTra.Application.Options;

/// <summary>
/// Configuration options for the e-Recept external API client.
/// </summary>
public sealed class EreceptApiOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "EreceptApi";

    /// <summary>
    /// Base URL for the e-Recept API.
    /// </summary>
    public string BaseUrl { get; set; } = "https://example-erecept-api.cz/";

    /// <summary>
    /// Relative path used for a lightweight connection check.
    /// Leave empty to test authentication only.
    /// </summary>
    public string HealthCheckPath { get; set; } = string.Empty;
}
