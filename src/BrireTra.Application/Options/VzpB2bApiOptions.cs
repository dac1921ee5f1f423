namespace BrireTra.Application.Options;

/// <summary>
/// Configuration options for the VZP B2B certificate status check.
/// </summary>
public sealed class VzpB2bApiOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "VzpB2bApi";

    /// <summary>
    /// Address of the certificate status service on the production B2B gateway.
    /// </summary>
    public string Url { get; set; } = "https://prod.b2b.vzp.cz/";
}
