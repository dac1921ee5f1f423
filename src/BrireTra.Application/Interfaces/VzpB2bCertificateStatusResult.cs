namespace BrireTra.Application.Interfaces;

/// <summary>
/// Výsledek volání partnerského rozhraní VZP B2B pro stav certifikátu.
/// </summary>
public sealed record VzpB2bCertificateStatusResult(
    bool IsSuccess,
    int StatusCode,
    string ResponseText);
