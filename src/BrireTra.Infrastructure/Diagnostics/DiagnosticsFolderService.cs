using System.Diagnostics;
using BrireTra.Application.Interfaces;

namespace BrireTra.Infrastructure.Diagnostics;

/// <summary>
/// The Logs folder in the data folder, where the program's daily log is written.
/// </summary>
public sealed class DiagnosticsFolderService : IDiagnosticsFolderService
{
    public DiagnosticsFolderService(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        DiagnosticsFolderPath = Path.Combine(dataFolder, "Logs");
    }

    public string DiagnosticsFolderPath { get; }

    public void OpenDiagnosticsFolder()
    {
        Directory.CreateDirectory(DiagnosticsFolderPath);
        using var process = Process.Start(new ProcessStartInfo(DiagnosticsFolderPath) { UseShellExecute = true });
    }
}
