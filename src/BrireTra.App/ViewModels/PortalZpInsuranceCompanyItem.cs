namespace BrireTra.App.ViewModels;

/// <summary>
/// An insurer offered in the Portál ZP combo box.
/// </summary>
public sealed record PortalZpInsuranceCompanyItem(string Code, string Name);
