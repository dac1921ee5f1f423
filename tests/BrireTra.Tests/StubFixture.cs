/*
 * Shared by every class in the StubFixture collection. InitializeAsync writes eRecept and eZadanka
 * JSON, the accepted key and PortalZp message folders into a temporary folder. It then starts
 * StubServer on a free port and loads the client certificate from the pfx path the server was
 * given. CreateServices builds the infrastructure's dependency injection over in-memory
 * configuration that points every endpoint at that server. DisposeAsync releases the certificate,
 * then the server, then the folder.
 */
using System.Security.Cryptography.X509Certificates;
using BrireTra.Infrastructure.DependencyInjection;
using BrireTra.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrireTra.Tests;

/// <summary>
/// Runs the stand-ins in-process on a free port over a data folder written here, and builds the
/// program's composition pointed at them.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    /// <summary>
    /// Written to cybevio-keys.txt, so the server accepts this key and refuses others such as
    /// "wrong-key".
    /// </summary>
    public const string ApiKey = "test-key";

    private readonly string _folder = Directory.CreateTempSubdirectory("brireTra-stub-").FullName;

    public StubServer Server { get; private set; } = null!;

    public X509Certificate2 ClientCertificate { get; private set; } = null!;

    /// <summary>
    /// StartAsync receives this path and the password, and the certificate is loaded from here
    /// after the server has started.
    /// </summary>
    public string ClientCertificatePath => Path.Combine(_folder, "client.pfx");

    public async Task InitializeAsync()
    {
        var data = Path.Combine(_folder, "data");
        // The two prescriptions change on either side of the last-transfer time StubTests saves,
        // so only ER-2 falls inside its interval.
        Write(data, "erecept.json", """
            [{ "changedAtUtc": "2026-01-05T08:00:00Z", "recordType": "prescription", "schemaVersion": "1.0", "payload": { "id": "ER-1" } },
             { "changedAtUtc": "2026-06-10T09:30:00Z", "recordType": "prescription", "schemaVersion": "1.0", "payload": { "id": "ER-2" } }]
            """);
        Write(data, "ezadanka.json", """[{ "changedAtUtc": "2026-03-01T10:00:00Z", "recordType": "request", "schemaVersion": "1.0", "payload": { "id": "EZ-1" } }]""");
        Write(data, "cybevio-keys.txt", ApiKey);
        // Each tuple is a message folder under portalzp, its new flag and its attachment file
        // name; all three are new.
        foreach (var (message, isNew, file) in new[] { ("PILOT/SCHRANKA/1", true, "protokol.txt"), ("PILOT/OSTATNI/1", true, "x.txt"), ("201/VYU_PROTOKOL/1", true, "vyuctovani.txt") })
        {
            var folder = Path.Combine(data, "portalzp", message);
            // The $$ raw string keeps single braces as literal JSON and interpolates only inside
            // {{ }}.
            Write(folder, "message.json", $$"""{ "date": "1.6.2026", "subject": "Protokol", "uploadedAtUtc": "2026-06-01T07:00:00Z", "new": {{(isNew ? "true" : "false")}} }""");
            // The attachment holds "obsah " plus the message path, which PortalZpTests compares as
            // text.
            Write(folder, file, $"obsah {message}");
        }

        // Port 0 lets the system pick a free port, and BaseUrl reports the one chosen.
        Server = await StubServer.StartAsync(data, 0, ClientCertificatePath, "heslo");
        ClientCertificate = X509CertificateLoader.LoadPkcs12FromFile(ClientCertificatePath, "heslo");
    }

    public async Task DisposeAsync()
    {
        ClientCertificate.Dispose();
        await Server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each call builds a new ServiceProvider that the caller disposes.
    /// </summary>
    public ServiceProvider CreateProvider(string? dataFolder = null, params (string Key, string? Value)[] settings)
        => CreateServices(dataFolder, settings).BuildServiceProvider();

    /// <summary>
    /// The composition over its own data folder, with every service at the stand-ins; settings
    /// given here override that.
    /// </summary>
    public IServiceCollection CreateServices(string? dataFolder = null, params (string Key, string? Value)[] settings)
    {
        var values = new Dictionary<string, string?>
        {
            ["EreceptApi:BaseUrl"] = Server.BaseUrl + "erecept/",
            ["EzadankaApi:BaseUrl"] = Server.BaseUrl + "ezadanka/",
            ["CybevioApi:BaseUrl"] = Server.BaseUrl + "cybevio/",
            ["VzpB2bApi:Url"] = Server.BaseUrl + "vzp/certificate-status",
            ["PortalZp:PilotGatewayUrl"] = Server.BaseUrl + "portalzp/PILOT/kom_brana.phtml",
            ["PortalZp:ProductionGateways:201"] = Server.BaseUrl + "portalzp/201/kom_brana.phtml",
            ["Synchronization:RequestTimeoutSeconds"] = "20"
        };
        // Later entries replace the defaults above; a null value is stored as given.
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        // Without a folder each provider gets a new one, so queue, settings and registry are not
        // shared. Tests pass one folder to several providers to share them.
        return new ServiceCollection().AddBrireTraInfrastructure(configuration, dataFolder ?? NewDataFolder());
    }

    /// <summary>
    /// A program data folder inside the fixture's folder, removed with it.
    /// </summary>
    public string NewDataFolder() => Path.Combine(_folder, Guid.NewGuid().ToString("N"));

    private static void Write(string folder, string name, string content)
    {
        // Creating the folder first lets nested message paths be written in one call.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), content);
    }
}

/// <summary>
/// Binds every class marked [Collection(nameof(StubFixture))] to one fixture instance, started once
/// for all of them.
/// </summary>
[CollectionDefinition(nameof(StubFixture))]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
