using SecurityServer;
using Xunit;

/// <summary>Starts the SQL Server and token-service stand-in in-process on free ports, with the seed rows.</summary>
public sealed class SecurityServerFixture : IAsyncLifetime
{
    public SecurityDatabase Db { get; } = SecurityDatabase.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
    public SecurityServerHost Host { get; private set; } = null!;
    public string ConnectionString => $"Server=127.0.0.1,{Host.TdsPort};Database=SecurityDB;User Id=svc;Password=pw;Encrypt=False;";

    public async Task InitializeAsync() => Host = await SecurityServerHost.StartAsync(Db, 0, 0);

    public async Task DisposeAsync() => await Host.DisposeAsync();
}
