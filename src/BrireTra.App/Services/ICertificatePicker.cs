using BrireTra.Application.Certificates;

namespace BrireTra.App.Services;

/// <summary>
/// Lets the user choose a certificate; null when the user closes the dialog.
/// </summary>
public interface ICertificatePicker
{
    Task<SelectedCertificate?> PickFromWindowsStoreAsync(CancellationToken cancellationToken);

    Task<SelectedCertificate?> PickFromFileAsync(CancellationToken cancellationToken);
}
