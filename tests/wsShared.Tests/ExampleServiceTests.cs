using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using wsShared.Middleware;
using Xunit;

public class ExampleServiceTests : IClassFixture<SecurityServerFixture>
{
    private readonly SecurityServerFixture _server;

    public ExampleServiceTests(SecurityServerFixture server) => _server = server;

    /// <summary>
    /// Each call builds a fresh host with its own ConnectionStrings:SecurityDB, so one test can
    /// point at an unreachable server without affecting the others.
    /// </summary>
    private static HttpClient Example(string securityDB) => new WebApplicationFactory<wsShared.Example.Controllers.FacilityController>()
        .WithWebHostBuilder(host => host.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SecurityDB"] = securityDB })))
        .CreateClient();

    /// <summary>
    /// A null token leaves the header out entirely rather than sending it empty. A null sessionId
    /// is sent as JSON null.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string? token, string facility = "FAC001", string? sessionId = "session-1")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/facility/database")
        {
            Content = JsonContent.Create(new { FacIdentifier = facility, UserName = "demo.user", fromClient = "tests", SessionId = sessionId, DestinationStore = 0 }),
        };
        if (token != null) request.Headers.Add("G-Security-Token", token);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task Token_IsRequiredAndChecked_BeforeTheActionAnswers()
    {
        var client = Example(_server.ConnectionString);

        var missing = await Post(client, null);
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Equal("UNAUTHORIZED: Missing G-Security-Token header", await missing.Content.ReadAsStringAsync());

        var wrong = await Post(client, "wrong-token");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("INVALID TOKEN", await wrong.Content.ReadAsStringAsync());

        // Needs a live seeded token for FAC001 and demo.user, and a FacilityDatabases row for
        // FAC001 naming Facility001. The unique session id lets the final assertion find this
        // request's history row.
        var live = await Post(client, "demo-token-fac001", sessionId: "example-ok");
        Assert.Equal(HttpStatusCode.OK, live.StatusCode);
        var body = JsonDocument.Parse(await live.Content.ReadAsStringAsync()).RootElement;
        Assert.True(body.GetProperty("success").GetBoolean());
        Assert.Equal("Facility FAC001 uses database Facility001", body.GetProperty("data").GetProperty("message").GetString());
        Assert.Contains(_server.Db.Rows("UserAccessHistory"), r => Equals(r["SessionId"], "example-ok") && Equals(r["FacIdentifier"], "FAC001"));
    }

    [Fact]
    public async Task UnknownFacility_GetsTheErrorResponse()
    {
        // A token valid for an hour goes straight into the shared table so that auth lets the
        // request through. The test relies on FAC999 having no FacilityDatabases row, so the
        // lookup returns nothing and the controller answers 404.
        _server.Db.Insert("SecurityTokens", new Dictionary<string, object?>
        {
            ["FacIdentifier"] = "FAC999", ["UserName"] = "demo.user", ["SecurityToken"] = "token-fac999", ["ExpirationDt"] = DateTime.Now.AddHours(1),
        });
        var response = await Post(Example(_server.ConnectionString), "token-fac999", "FAC999");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("UNKNOWN FACILITY: FAC999", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task MissingSessionId_Gets400NamingIt()
    {
        // With a live token the request gets past auth, so the 400 comes from request validation
        // and lists exactly one error, for SessionId.
        var response = await Post(Example(_server.ConnectionString), "demo-token-fac001", sessionId: null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var errors = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("validationErrors");
        Assert.Equal("SessionId", Assert.Single(errors.EnumerateArray()).GetProperty("property").GetString());
    }

    [Theory]
    [InlineData("Development", "boom")]
    [InlineData("Production", null)]
    public async Task Middleware_Answers500AndLogsTheException(string environment, string? detail)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = environment });
        builder.WebHost.UseTestServer();
        builder.Configuration["ConnectionStrings:SecurityDB"] = _server.ConnectionString;
        await using var app = builder.Build();
        app.UseMiddleware<GlobalExceptionHandlerMiddleware>();
        app.MapPost("/fail", () => { throw new InvalidOperationException("boom"); });
        await app.StartAsync();

        var response = await app.GetTestClient().PostAsJsonAsync("/fail", new { UserName = $"carol.{environment}" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("An error occurred processing your request. Please try again later.", body.GetProperty("message").GetString());
        Assert.Equal("/fail", body.GetProperty("path").GetString());
        // The exception message appears in detail only in Development; in Production detail is
        // null.
        Assert.Equal(detail, body.GetProperty("detail").GetString());
        Assert.Contains(_server.Db.Rows("Logs"), r => Equals(r["Source"], "GlobalExceptionHandler") && Equals(r["Method"], "/fail")
            && Equals(r["UserName"], $"carol.{environment}") && ((string)r["Message"]!).StartsWith("boom"));
    }

    [Fact]
    public async Task UnreachableSecurityDatabase_StillGetsThe500Reply()
    {
        // Nothing is expected to listen on loopback port 1, so opening the security database fails
        // within the two-second timeout, and the middleware still answers 500 with the request
        // path.
        var response = await Post(Example("Server=127.0.0.1,1;Database=SecurityDB;User Id=svc;Password=pw;Encrypt=False;Connect Timeout=2;"), "demo-token-fac001");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("/api/facility/database", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("path").GetString());
    }
}
