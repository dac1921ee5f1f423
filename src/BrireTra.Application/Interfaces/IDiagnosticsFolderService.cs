namespace BrireTra.Application.Interfaces;

/// <summary>
/// Aplikační kontrakt pro práci s diagnostickou složkou.
/// </summary>
public interface IDiagnosticsFolderService
{
    /// <summary>
    /// Path reported to the user when errors occur.
    /// </summary>
    string DiagnosticsFolderPath { get; }

    void OpenDiagnosticsFolder();
}
