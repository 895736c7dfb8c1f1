// Stand-in for SQL Server and for the token-validation service, used to run and try wsShared on
// machines without them: `dotnet run --project stubs/SecurityServer [--TdsPort 14330] [--TokenPort 5090]`.
using Microsoft.Extensions.Configuration;
using SecurityServer;

var settings = new ConfigurationBuilder().AddEnvironmentVariables("SECURITYSERVER_").AddCommandLine(args).Build();
var db = SecurityDatabase.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
await using var host = await SecurityServerHost.StartAsync(db, settings.GetValue("TdsPort", 14330), settings.GetValue("TokenPort", 5090));
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{host.TdsPort}; token service on {host.TokenUrl}");
await host.WaitForShutdownAsync();
