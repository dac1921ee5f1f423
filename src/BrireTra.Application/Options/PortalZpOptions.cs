namespace BrireTra.Application.Options;

/// <summary>
/// Configuration options for Asseco Portal ZP communication.
/// </summary>
public sealed class PortalZpOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "PortalZp";

    /// <summary>
    /// Enables real Portal ZP integration.
    /// Keep disabled until credentials, gateway URLs, mailbox IDs and test data
    /// have been provided and verified.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Uses the Asseco pilot gateway instead of the insurer-specific production gateway.
    /// </summary>
    public bool UsePilot { get; set; }

    /// <summary>
    /// Requests only messages that have not been downloaded yet.
    /// </summary>
    public bool OnlyNewMessages { get; set; }

    /// <summary>
    /// Pilot gateway URL.
    /// </summary>
    public string PilotGatewayUrl { get; set; } =
        "https://pilot-pzp.asseco.cz/kom_brana.phtml";

    /// <summary>
    /// Fallback production gateway applied after an insurance identifier is known.
    /// </summary>
    public string DefaultProductionGatewayUrl { get; set; } =
        "https://b2b.portalzp.cz/kom_brana.phtml";

    /// <summary>
    /// Per-insurer production gateways supplied by Asseco.
    /// Each portal has its own certificate and mailbox configuration, so switching
    /// insurance must also switch the service URL or address address.
    /// </summary>
    public Dictionary<string, string> ProductionGateways { get; set; } =
        new(StringComparer.Ordinal)
        {
            ["201"] = "https://portal.vozp.cz/kom_brana.phtml",
            ["205"] = "https://portal.cpzp.cz/kom_brana.phtml",
            ["207"] = "https://portal.ozp.cz/kom_brana.phtml",
            ["209"] = "https://portal.zpskoda.cz/kom_brana.phtml",
            ["213"] = "https://portal.rbp-zp.cz/kom_brana.phtml"
        };

    /// <summary>
    /// Insurance company identifiers. Register RBP as 213, not 211.
    /// </summary>
    public string[] InsuranceCompanies { get; set; } =
        ["201", "205", "207", "209", "213"];

    /// <summary>
    /// Tokens used to select Portal ZP electronic delivery mailboxes.
    /// Real Asseco pilot mailboxes may not be named SCHRANKA, so this must be configurable.
    /// </summary>
    public string[] MailboxFilterTokens { get; set; } =
        ["PROTOKOL", "CHYB", "VYU_PROTOKOL", "SCHRANKA"];

    /// <summary>
    /// Permits unsigned GetMessageList v1.1 responses as described by Portal ZP for
    /// AdHoc requests. Keep false if the contract requires structural and signature checks.
    /// </summary>
    public bool AllowUnsignedPilotResponses { get; set; } = true;

    /// <summary>
    /// Maximum attachment size accepted from the gateway.
    /// </summary>
    public int MaximumAttachmentBytes { get; set; } = 26_214_400;
}
