// A stand-in, not the real services: one small HTTPS program on 127.0.0.1 that plays eRecept,
// eŽádanka, Cybevio, VZP B2B and the Portál ZP gateways over a data folder, so that the client
// can be run and tested on a machine without them.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace BrireTra.Stubs;

/// <summary>
/// Starts the stand-ins on one HTTPS port. It makes a CA (added to the current user's Root store
/// while it runs), a server certificate for 127.0.0.1 and localhost, and a client certificate
/// written as a .pfx; only that client certificate is let in (401 for others). Cybevio takes the
/// API keys listed in cybevio-keys.txt instead.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _authority;

    private StubServer(WebApplication app, X509Certificate2 authority)
    {
        _app = app;
        _authority = authority;
    }

    /// <summary>
    /// https://127.0.0.1:{port}/; the services lie under erecept/, ezadanka/, cybevio/, vzp/ and portalzp/.
    /// </summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// The transfer envelopes and batch files Cybevio received, in order.
    /// </summary>
    public ConcurrentQueue<JsonElement> CybevioUploads { get; } = new();

    public static async Task<StubServer> StartAsync(string dataFolder, int port, string clientCertificatePath, string password)
    {
        var now = DateTimeOffset.UtcNow;
        using var authorityKey = RSA.Create(2048);
        var authorityRequest = new CertificateRequest("CN=BrireTra Stub CA", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        authorityRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var authority = authorityRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        var serverCertificate = Issue(authority, "CN=localhost", "1.3.6.1.5.5.7.3.1", names.Build());
        using var clientCertificate = Issue(authority, "CN=BrireTra Stub Client", "1.3.6.1.5.5.7.3.2", null);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(clientCertificatePath))!);
        await File.WriteAllBytesAsync(clientCertificatePath, clientCertificate.Export(X509ContentType.Pfx, password));

        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Add(X509CertificateLoader.LoadCertificate(authority.RawData));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(
            new HttpsConnectionAdapterOptions
            {
                ServerCertificate = serverCertificate,
                ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                ClientCertificateValidation = (_, _, _) => true
            })));
        var app = builder.Build();
        var server = new StubServer(app, authority);
        var clientThumbprint = clientCertificate.Thumbprint;
        app.Use(async (context, next) =>
        {
            var certificate = await context.Connection.GetClientCertificateAsync();
            if (!context.Request.Path.StartsWithSegments("/cybevio") && certificate?.Thumbprint != clientThumbprint)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next();
        });
        server.MapSources(dataFolder);
        server.MapCybevio(dataFolder);
        app.MapGet("/vzp/certificate-status", async (HttpContext context) =>
        {
            var certificate = (await context.Connection.GetClientCertificateAsync())!;
            return $"Certifikát {certificate.Subject} je platný od {certificate.NotBefore:O} do {certificate.NotAfter:O}.";
        });
        PortalZpGateway.Map(app, dataFolder, serverCertificate);
        await app.StartAsync();
        server.BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/";
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Remove(_authority);
        _authority.Dispose();
    }

    /// <summary>
    /// eRecept and eŽádanka: any GET is the health check; records/ returns the records of
    /// {source}.json changed in (from, to].
    /// </summary>
    private void MapSources(string dataFolder)
    {
        foreach (var source in new[] { "erecept", "ezadanka" })
        {
            _app.MapGet($"/{source}/{{**path}}", () => Results.Ok());
            _app.MapGet($"/{source}/records", (DateTimeOffset? from, DateTimeOffset? to) =>
            {
                var records = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, source + ".json")))!.AsArray()
                    .Select(record => record!.AsObject())
                    .Where(record =>
                    {
                        var changedAtUtc = record["changedAtUtc"]!.GetValue<DateTimeOffset>();
                        return (from is null || changedAtUtc > from) && (to is null || changedAtUtc <= to);
                    })
                    .Select(record => new { recordType = (string?)record["recordType"], schemaVersion = (string?)record["schemaVersion"], payload = record["payload"] });
                return Results.Json(records.ToArray());
            });
        }
    }

    /// <summary>
    /// Cybevio: the key must be listed in cybevio-keys.txt; a repeated idempotency key of an upload
    /// gets its first answer, a document whose id was already sent is a duplicate.
    /// </summary>
    private void MapCybevio(string dataFolder)
    {
        var answers = new ConcurrentDictionary<string, string>();
        var documents = new ConcurrentDictionary<string, byte[]>();
        bool Authorized(HttpRequest request) => File.ReadAllLines(Path.Combine(dataFolder, "cybevio-keys.txt"))
            .Select(line => line.Trim())
            .Contains(request.Headers["X-CYBEVIO-KEY"].ToString());

        _app.MapPost("/cybevio/external", async (HttpRequest request) =>
        {
            if (!Authorized(request))
            {
                return Results.Unauthorized();
            }

            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var answer = answers.GetOrAdd(request.Headers["Idempotency-Key"].ToString(), _ =>
            {
                CybevioUploads.Enqueue(body);
                return JsonSerializer.Serialize(new { transferId = $"cyb-{CybevioUploads.Count}" });
            });
            return Results.Content(answer, "application/json");
        });
        _app.MapPost("/cybevio/documents", async (HttpRequest request) =>
        {
            if (!Authorized(request))
            {
                return Results.Unauthorized();
            }

            var document = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var duplicate = !documents.TryAdd(
                document.GetProperty("sourceDocumentId").GetString()!,
                Convert.FromBase64String(document.GetProperty("content").GetString()!));
            var documentType = Path.GetExtension(document.GetProperty("fileName").GetString()!).TrimStart('.').ToLowerInvariant();
            return Results.Json(new { duplicate, documentType });
        });
    }

    private static X509Certificate2 Issue(X509Certificate2 authority, string subject, string usage, X509Extension? names)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        if (names is not null)
        {
            request.CertificateExtensions.Add(names);
        }

        using var issued = request.Create(authority, authority.NotBefore, authority.NotAfter.AddDays(-1), RandomNumberGenerator.GetBytes(16));
        using var withKey = issued.CopyWithPrivateKey(key);
        // Reloaded from PKCS#12 so that the key is usable by the platform's TLS stack.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
