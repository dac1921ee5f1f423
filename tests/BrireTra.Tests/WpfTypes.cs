// Test helper, not WPF: the few WPF types that the App files linked into the tests touch, with
// only the members they use, so that the view model runs off Windows.
namespace System.Windows.Media
{
    public abstract class Brush
    {
        public void Freeze()
        {
        }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
        }
    }

    public readonly record struct Color(string Value);

    public static class ColorConverter
    {
        public static object ConvertFromString(string value) => new Color(value);
    }
}

namespace Microsoft.Win32
{
    /// <summary>
    /// Chooses the folder a test set, or is closed when it set none.
    /// </summary>
    public sealed class OpenFolderDialog
    {
        public static string? FolderToChoose { get; set; }

        public string Title { get; set; } = string.Empty;

        public string FolderName { get; private set; } = string.Empty;

        public bool? ShowDialog()
        {
            FolderName = FolderToChoose ?? string.Empty;
            return FolderToChoose is not null;
        }
    }
}
