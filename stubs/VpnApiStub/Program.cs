// Stand-in for the VPN service's HTTP API: serves the routes that src/ApiClient.cs calls, from
// memory, on the URL given as the first argument.
using VpnApiStub;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8000/";
await using var server = new VpnApiServer();
Console.WriteLine("VpnApiStub (stand-in for the VPN service's API) listening on " + await server.StartAsync(url));
await server.WaitForShutdownAsync();
