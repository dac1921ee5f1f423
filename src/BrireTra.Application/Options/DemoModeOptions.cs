namespace BrireTra.Application.Options;

/// <summary>
/// Controls a closed live demonstration without requiring the real API desktop client.
/// One destination response must be supplied for every requested data source.
/// </summary>
public sealed class DemoModeOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "Demo";

    /// <summary>
    /// Enables closed demo transfers. Keep disabled in normal application operation.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Mocks upload to Lorbenia and does not call POST /external or POST /documents.
    /// Local attachment files are still read normally for preflight validation.
    /// </summary>
    public bool MockCybevioUpload { get; set; }

    /// <summary>
    /// Mocks Portal ZP upload. Defaults to MockCybevioUpload when not set.
    /// </summary>
    public bool? MockPortalZpUpload { get; set; }

    /// <summary>
    /// Delay simulates the visible duration of a successful remote delivery.
    /// </summary>
    public int SimulatedDelayMilliseconds { get; set; } = 250;
}
