// Stand-in for SQL Server and for the outside token-validation service, used to run and test
// wsShared on machines without them. Program.cs starts it; tests start it in-process on port 0.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace SecurityServer;

public sealed class SecurityServerHost : IAsyncDisposable
{
    private readonly TdsServer _tds;
    private readonly WebApplication _tokenService;

    private SecurityServerHost(TdsServer tds, WebApplication tokenService)
    {
        _tds = tds;
        _tokenService = tokenService;
    }

    public int TdsPort => _tds.Port;
    /// <summary>The token-validation service's URL, with the port it bound.</summary>
    public string TokenUrl => _tokenService.Urls.First() + "/";

    /// <summary>Listens on 127.0.0.1; a port of 0 takes a free one.</summary>
    public static async Task<SecurityServerHost> StartAsync(SecurityDatabase db, int tdsPort, int tokenPort)
    {
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseUrls($"http://127.0.0.1:{tokenPort}");
        var tokenService = builder.Build();
        // Takes the posted AuthenticateRequest and the G-Security-Token header; answers an AuthenticateResponse.
        tokenService.Run(async context =>
        {
            var request = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            string? Field(string name) => request.TryGetProperty(name, out var value) ? value.GetString() : null;
            string token = context.Request.Headers["G-Security-Token"].ToString();
            bool valid = Field("Action") == "VALIDATE" && db.IsTokenLive(Field("FacIdentifier"), Field("UserName"), token);
            Console.WriteLine($"token service: {Field("Action")} {Field("FacIdentifier")}/{Field("UserName")} -> {(valid ? "VALID" : "INVALID")} TOKEN");
            await context.Response.WriteAsJsonAsync(new { ResponseCode = "200", ResponseMessage = valid ? "VALID TOKEN" : "INVALID TOKEN" });
        });
        await tokenService.StartAsync();
        return new SecurityServerHost(new TdsServer(db, tdsPort), tokenService);
    }

    /// <summary>Completes on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _tokenService.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _tds.Dispose();
        await _tokenService.StopAsync();
        await _tokenService.DisposeAsync();
    }
}
