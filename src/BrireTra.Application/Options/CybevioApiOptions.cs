namespace BrireTra.Application.Options;

/// <summary>
/// Configuration options for the Cybevio API integration.
/// </summary>
public sealed class CybevioApiOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "CybevioApi";

    /// <summary>
    /// Base URL for the Cybevio API.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.cybevio.cz/";

    /// <summary>
    /// Normal upload path.
    /// </summary>
    public string UploadPath { get; set; } = "external";

    /// <summary>
    /// Optional document upload path. Leave empty when the server does not support it.
    /// </summary>
    public string DocumentUploadPath { get; set; } = "documents";

    /// <summary>
    /// Client authentication token sent as X-AUTH-TOKEN.
    /// The exact customer-specific value must be provided.
    /// </summary>
    public string AuthenticationToken { get; set; } = string.Empty;

    /// <summary>
    /// Header name used for the authentication token.
    /// </summary>
    public string AuthenticationTokenHeaderName { get; set; } = "X-AUTH-TOKEN";

    /// <summary>
    /// Header name used for the optional Lorbenia API key.
    /// </summary>
    public string ApiKeyHeaderName { get; set; } = "X-CYBEVIO-KEY";

    /// <summary>
    /// Header name used for transfer idempotency.
    /// </summary>
    public string IdempotencyHeaderName { get; set; } = "Idempotency-Key";
}
