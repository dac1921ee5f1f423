// Stand-in servers for eRecept, eŽádanka, Cybevio, VZP B2B and the Portál ZP gateways (see StubServer).
// Usage: dotnet run --project stubs/BrireTra.Stubs -- [port] [data folder] [client .pfx path] [password]
using BrireTra.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 7443;
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
var clientCertificatePath = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "brireTra-client.pfx");
var password = args.Length > 3 ? args[3] : "brireTra";

await using var server = await StubServer.StartAsync(dataFolder, port, clientCertificatePath, password);
Console.WriteLine($"Stand-ins listen at {server.BaseUrl} over data folder {Path.GetFullPath(dataFolder)}.");
Console.WriteLine($"Client certificate: {clientCertificatePath} (password '{password}'). Ctrl+C stops.");
await server.WaitForShutdownAsync();
