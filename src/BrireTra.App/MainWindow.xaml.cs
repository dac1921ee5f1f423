using System.Windows;
using BrireTra.App.ViewModels;

namespace BrireTra.App;

/// <summary>
/// The main window; the API key edit calls the view model's methods, since a PasswordBox cannot be bound.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private void OnApiKeyChanged(object sender, RoutedEventArgs e) => ViewModel.ApiKeyDraft = ApiKeyBox.Password;

    private void OnChangeApiKeyClick(object sender, RoutedEventArgs e)
    {
        ApiKeyBox.Clear();
        ViewModel.BeginApiKeyEdit();
    }

    private async void OnSaveApiKeyClick(object sender, RoutedEventArgs e)
    {
        if (await ViewModel.SaveApiKeyAsync())
        {
            ApiKeyBox.Clear();
        }
    }

    private void OnCancelApiKeyClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelApiKeyEdit();
        ApiKeyBox.Clear();
    }
}
