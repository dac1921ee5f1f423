/*
 * Registers the infrastructure into a service collection: options bound from their configuration
 * sections, local stores rooted in one data folder, a file log in the diagnostics folder, the
 * synchronization services, and the HTTP clients. The demo settings are read straight from
 * configuration while registering, so they choose between the demo and real implementations once,
 * when the container is built, and a later options reload does not switch them. Several stores are
 * constructed here and now with their file paths, while the rest are left for the container to
 * construct as singletons.
 */
using BrireTra.Application.Interfaces;
using BrireTra.Application.Options;
using BrireTra.Application.Synchronization;
using BrireTra.Infrastructure.Certificates;
using BrireTra.Infrastructure.Clients;
using BrireTra.Infrastructure.Demo;
using BrireTra.Infrastructure.Diagnostics;
using BrireTra.Infrastructure.PortalZp;
using BrireTra.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrireTra.Infrastructure.DependencyInjection;

/// <summary>
/// The composition that the program and the tests share.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds the options, registers the local stores, the file log, the synchronization and the
    /// clients, with the demo source and mocked upload where DemoModeOptions asks for them. The data
    /// folder defaults to %LOCALAPPDATA%\BrireTra.
    /// </summary>
    public static IServiceCollection AddBrireTraInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        string? dataFolder = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        // Passing a dataFolder, as a test might, keeps every store and the log inside that folder.
        dataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrireTra");

        services.Configure<ClientApplicationOptions>(configuration.GetSection(ClientApplicationOptions.SectionName));
        services.Configure<CybevioApiOptions>(configuration.GetSection(CybevioApiOptions.SectionName));
        services.Configure<DemoModeOptions>(configuration.GetSection(DemoModeOptions.SectionName));
        services.Configure<EreceptApiOptions>(configuration.GetSection(EreceptApiOptions.SectionName));
        services.Configure<EzadankaApiOptions>(configuration.GetSection(EzadankaApiOptions.SectionName));
        services.Configure<PortalZpOptions>(configuration.GetSection(PortalZpOptions.SectionName));
        services.Configure<SynchronizationOptions>(configuration.GetSection(SynchronizationOptions.SectionName));
        services.Configure<VzpB2bApiOptions>(configuration.GetSection(VzpB2bApiOptions.SectionName));

        // Built here rather than by the container, because the log file path needs its folder
        // before the container exists.
        var diagnostics = new DiagnosticsFolderService(dataFolder);
        services.AddSingleton<IDiagnosticsFolderService>(diagnostics);
        services.AddLogging(logging => logging.AddFile(Path.Combine(diagnostics.DiagnosticsFolderPath, "BrireTra-{Date}.log")));

        services.AddSingleton<ICertificateService, CertificateService>();
#pragma warning disable CA1416 // The program runs on Windows only; elsewhere the DPAPI store fails on use.
        // Constructed immediately with the data folder; the same instance is returned for every
        // resolution.
        services.AddSingleton<ICredentialStore>(new CredentialStore(dataFolder));
#pragma warning restore CA1416
        services.AddSingleton<IUserSettingsStore>(new UserSettingsStore(dataFolder));
        // Each Portál ZP store keeps its own JSON file directly inside the data folder.
        services.AddSingleton<IPortalZpUploadRegistry>(new PortalZpUploadRegistry(Path.Combine(dataFolder, "portalzp-uploaded.json")));
        services.AddSingleton<IPortalZpSynchronizationStateStore>(
            new PortalZpSynchronizationStateStore(Path.Combine(dataFolder, "portalzp-watermarks.json")));
        // A factory is used so that the queue gets whichever ICybevioApiClient is registered
        // below, mock or real; that registration comes later, which is fine because the factory
        // only runs on first resolution.
        services.AddSingleton<IUploadQueue>(provider =>
            new UploadQueue(Path.Combine(dataFolder, "queue"), provider.GetRequiredService<ICybevioApiClient>()));

        services.AddSingleton<ISynchronizationErrorMapper, SynchronizationErrorMapper>();
        services.AddSingleton<IExternalDataUploadRequestFactory, ExternalDataUploadRequestFactory>();
        services.AddSingleton<ISynchronizationService, SynchronizationService>();

        services.AddSingleton<CertificateHttpClientFactory>();
        services.AddSingleton<ExternalDataSourceClient>();
        // Registered by its concrete type so that the interface registrations below, and
        // MockCybevioApiClient, all resolve the same instance.
        services.AddSingleton<CybevioApiClient>();
        services.AddSingleton<IVzpB2bApiClient, VzpB2bApiClient>();
        services.AddSingleton<IPortalZpApiClient, PortalZpApiClient>();

        // Get returns null when the section is absent, and the defaults of a new DemoModeOptions
        // are then used.
        var demo = configuration.GetSection(DemoModeOptions.SectionName).Get<DemoModeOptions>() ?? new DemoModeOptions();
        if (demo.Enabled)
        {
            // One instance serves both data-source interfaces.
            var demoSource = new DemoDataSource();
            services.AddSingleton<IEreceptApiClient>(demoSource);
            services.AddSingleton<IEzadankaApiClient>(demoSource);
        }
        else
        {
            services.AddSingleton<IEreceptApiClient, EreceptApiClient>();
            services.AddSingleton<IEzadankaApiClient, EzadankaApiClient>();
        }

        // MockPortalZpUpload is nullable, so only an explicit true brings in the mock; with
        // MockCybevioUpload false and MockPortalZpUpload true, envelopes and batches are forwarded
        // to the real client while documents are mocked.
        if (demo.MockCybevioUpload || demo.MockPortalZpUpload == true)
        {
            services.AddSingleton<MockCybevioApiClient>();
            // Both interfaces resolve the same MockCybevioApiClient singleton.
            services.AddSingleton<ICybevioApiClient>(provider => provider.GetRequiredService<MockCybevioApiClient>());
            services.AddSingleton<IBatchUploadClient>(provider => provider.GetRequiredService<MockCybevioApiClient>());
        }
        else
        {
            services.AddSingleton<ICybevioApiClient>(provider => provider.GetRequiredService<CybevioApiClient>());
            services.AddSingleton<IBatchUploadClient>(provider => provider.GetRequiredService<CybevioApiClient>());
        }

        return services;
    }
}
