using System.Windows;
using BrireTra.App.Services;
using BrireTra.App.ViewModels;
using BrireTra.Infrastructure.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrireTra.App;

/// <summary>
/// The program's start: builds the host from appsettings.json, appsettings.{Environment}.json and
/// environment variables, shows the main window and loads its saved state.
/// </summary>
public partial class App : System.Windows.Application
{
    private IHost? _host;
    private MainViewModel? _viewModel;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = e.Args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services
            .AddBrireTraInfrastructure(builder.Configuration)
            .AddSingleton<ICertificatePicker, CertificatePicker>()
            .AddSingleton<IPortalZpAttachmentSaver, PortalZpAttachmentSaver>()
            .AddSingleton<MainViewModel>()
            .AddSingleton<MainWindow>();
        _host = builder.Build();

        _viewModel = _host.Services.GetRequiredService<MainViewModel>();
        var window = _host.Services.GetRequiredService<MainWindow>();
        window.DataContext = _viewModel;
        MainWindow = window;
        window.Show();
        await _viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        _host?.Dispose();
        base.OnExit(e);
    }
}
