namespace BrireTra.App;

/// <summary>
/// The program's start.
/// </summary>
public partial class App : System.Windows.Application
{
}
