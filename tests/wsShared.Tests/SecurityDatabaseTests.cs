/*
 * Tests for the APISecurity and Global database and application layers, and for Logger, run
 * against the server that the class fixture starts. All tests share that server and its tables, so
 * rows inserted or logged by one test stay visible to the others. The cases cover API keys,
 * session tokens checked through two cache kinds, the HTTP token check, facility database
 * settings, facial signature rows, log levels, access history and a failed connection. xUnit
 * builds a new instance for each test, so Dispose closes that test's databases.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using wsShared;
using Xunit;

public class SecurityDatabaseTests : IClassFixture<SecurityServerFixture>, IDisposable
{
    private readonly SecurityServerFixture _server;
    /// <summary>
    /// Every database opened through Security() is added here so that Dispose can close it when the
    /// test ends.
    /// </summary>
    private readonly List<APISecurity.GEODatabase> _opened = new();

    public SecurityDatabaseTests(SecurityServerFixture server) => _server = server;

    public void Dispose() => _opened.ForEach(db => db.Close());

    /// <summary>
    /// Builds a security layer over a new APISecurity database and registers that database for
    /// closing.
    /// </summary>
    private APISecurity.GEOApplicationLayer Security()
    {
        var db = new APISecurity.GEODatabase(_server.ConnectionString, true);
        _opened.Add(db);
        return new APISecurity.GEOApplicationLayer(db);
    }

    [Fact]
    public void ApiKey_IsValidOnlyForItsFacilityWhileNotExpired()
    {
        var security = Security();
        // The key's window opens a minute in the past, so it is already active when it is
        // validated a moment later.
        Assert.True(security.InsertFacilityAPIKey("FAC100", DateTime.Now.AddMinutes(-1), DateTime.Now.AddDays(1), "key-100"));
        // This window closed a day ago, so the key must fail even though the facility matches.
        Assert.True(security.InsertFacilityAPIKey("FAC100", DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1), "key-expired"));

        Assert.True(security.ValidateAPIKey("key-100", "FAC100"));
        // A valid key is bound to its facility, so the same key is rejected for FAC200.
        Assert.False(security.ValidateAPIKey("key-100", "FAC200"));
        Assert.False(security.ValidateAPIKey("key-expired", "FAC100"));
    }

    [Fact]
    public void SessionToken_IsConfirmedCachedAndInvalidated_ThroughBothCaches()
    {
        var security = Security();
        Assert.True(security.InsertSecurityToken("FAC100", DateTime.Now.AddMinutes(-1), DateTime.Now.AddHours(1), "token-a", "alice", "key-100", 100));
        var memoryCache = new MemoryCache(new MemoryCacheOptions());
        var objectCache = new System.Runtime.Caching.MemoryCache("tokens");

        // The first check fills the Microsoft.Extensions cache and the next one fills the
        // System.Runtime.Caching cache, so both overloads are exercised.
        Assert.True(security.ValidateAPISessionToken("FAC100", "token-a", "alice", memoryCache));
        Assert.True(security.ValidateAPISessionToken("FAC100", "token-a", "alice", objectCache));
        // A fresh cache forces a real lookup, and the token belongs to alice, so bob is rejected.
        Assert.False(security.ValidateAPISessionToken("FAC100", "token-a", "bob", new MemoryCache(new MemoryCacheOptions())));
        // Inserting the token writes a row to Logs under its method name.
        Assert.Contains(_server.Db.Rows("Logs"), r => Equals(r["Method"], "InsertSecurityToken"));

        Assert.True(security.InValidateSecurityToken("token-a"));
        // New, empty caches force a lookup after invalidation, and that lookup must now fail.
        Assert.False(security.ValidateAPISessionToken("FAC100", "token-a", "alice", new MemoryCache(new MemoryCacheOptions())));
        Assert.False(security.ValidateAPISessionToken("FAC100", "token-a", "alice", new System.Runtime.Caching.MemoryCache("fresh")));
        // The caches filled above still hold the token until their entries expire.
        Assert.True(security.ValidateAPISessionToken("FAC100", "token-a", "alice", memoryCache));
        Assert.True(security.ValidateAPISessionToken("FAC100", "token-a", "alice", objectCache));
    }

    [Fact]
    public async Task ValidateSecurityToken_AsksTheTokenService()
    {
        // Built without a database, because this check only calls the token URL over HTTP.
        var security = new APISecurity.GEOApplicationLayer();
        Assert.True(await security.ValidateSecurityToken(_server.Host.TokenUrl, "FAC001", "demo.user", "demo-token-fac001"));
        Assert.False(await security.ValidateSecurityToken(_server.Host.TokenUrl, "FAC001", "demo.user", "unknown-token"));
        // Port 1 has no listener, so the call must return false instead of throwing.
        Assert.False(await security.ValidateSecurityToken("http://127.0.0.1:1/", "FAC001", "demo.user", "demo-token-fac001"));
    }

    [Fact]
    public void FacilityDBConfiguration_IsReadThroughBothLayers()
    {
        var global = new Global.GEODatabase(_server.ConnectionString);
        // Constructing a database does not connect it, and IsOpen stays false until Open succeeds.
        Assert.False(global.IsOpen());
        Assert.False(new APISecurity.GEODatabase().IsOpen());
        Assert.True(global.Open());
        // Both layers use this entry in the default cache, so clearing it makes each layer read
        // the table rather than reuse the other's result.
        System.Runtime.Caching.MemoryCache.Default.Remove("FacilityDBConfig_FAC001");
        var fromGlobal = new Global.GEOApplicationLayer(global).GetFacilityDBConfiguration("FAC001", "tester");
        System.Runtime.Caching.MemoryCache.Default.Remove("FacilityDBConfig_FAC001");
        var fromSecurity = Security().GetFacilityDBConfiguration("FAC001", "tester");

        foreach (var facility in new[] { fromGlobal, fromSecurity })
        {
            // The tuple compares all five settings in a single assertion.
            Assert.Equal(("127.0.0.1,14330", "Facility001", "fac001_app", "fac001-password", "SQLSERVER"),
                (facility!._DBSERVER, facility._DBNAME, facility._DBUSER, facility._DBPASSWORD, facility._DBTYPE));
            // BuildConnectionString must give the same result as
            // Global.BuildEnhancedConnectionString called with the same four values.
            Assert.Equal(Global.BuildEnhancedConnectionString("127.0.0.1,14330", "Facility001", "fac001_app", "fac001-password"), facility.BuildConnectionString());
        }
        Assert.Null(new Global.GEOApplicationLayer(global).GetFacilityDBConfiguration("NOFAC1", "tester"));
        Assert.Null(Security().GetFacilityDBConfiguration("NOFAC1", "tester"));

        // A NULL column fails the read; the reader must not stay open and block the error log.
        _server.Db.Insert("FacilityDatabases", new Dictionary<string, object?> { ["FacIdentifier"] = "FAC009", ["Server"] = "db9" });
        Assert.Null(new Global.GEOApplicationLayer(global).GetFacilityDBConfiguration("FAC009", "tester"));
        Assert.Null(Security().GetFacilityDBConfiguration("FAC009", "tester"));
        // Each failed read logs one row under its layer's own Source, Global first, then Security,
        // and no other rows for this method.
        Assert.Equal(new object[] { "GEOShared", "GEOAPISecurity" },
            _server.Db.Rows("Logs").Where(r => Equals(r["Method"], "GetFacilityDBConfiguration")).Select(r => r["Source"]));
        global.Close();
    }

    [Fact]
    public void GetSubjectFacialSignature_ReturnsTheSubjectsRows()
    {
        var global = new Global.GEODatabase(_server.ConnectionString);
        global.Open();
        var table = new Global.GEOApplicationLayer(global).GetSubjectFacialSignature("P1001", "FAC001", "tester");
        global.Close();

        Assert.Equal(new[] { "0.12;0.87;0.44;0.91", "0.10;0.85;0.47;0.90" }, table.Rows.Cast<System.Data.DataRow>().Select(r => r["Signature"]));
    }

    [Fact]
    public async Task Logger_StoresRowsAtOrBelowItsLevel_AndAccessHistory()
    {
        using var connection = new SqlConnection(_server.ConnectionString);
        connection.Open();
        // The threshold is Warning, so Error and Warning messages are stored and Debug messages
        // are dropped.
        var logger = new Logger((int)Logger.LogLevel.Warning, connection);

        logger.LogMessage("LoggerTest", "Error", "stored", (int)Logger.LogLevel.Error, "logger.user");
        logger.LogMessage("LoggerTest", "Debug", "dropped", (int)Logger.LogLevel.Debug, "logger.user");
        // A 5000-character message is stored at full length, as checked below.
        await logger.LogMessageAsync("LoggerTest", "Async", new string('x', 5000), (int)Logger.LogLevel.Warning, "logger.user");
        logger.InsertUserAccessHistory("03/07/2024 14:05:00", "res-1", "viewed", "web", "logger.user", "FAC001", "S1");
        await logger.InsertUserAccessHistoryAsync("03/07/2024 14:06:00", "res-2", "viewed", "web", "logger.user", "FAC001", "S1");

        var logs = _server.Db.Rows("Logs").Where(r => Equals(r["Source"], "LoggerTest")).ToList();
        Assert.Equal(new object[] { "Error", "Async" }, logs.Select(r => r["Method"]));
        // The two stored rows carry severity 1 for Error and 2 for Warning.
        Assert.Equal(new object[] { 1, 2 }, logs.Select(r => r["Severity"]));
        Assert.Equal(5000, ((string)logs[1]["Message"]!).Length);
        var history = _server.Db.Rows("UserAccessHistory").Where(r => Equals(r["UserName"], "logger.user"));
        // Both the sync and the async access history inserts add a row, in call order.
        Assert.Equal(new object[] { "res-1", "res-2" }, history.Select(r => r["resourceId"]));
    }

    [Fact]
    public void Open_WhereNothingListens_ThrowsWithTheSqlException()
    {
        // Nothing listens on port 1, and Connect Timeout=3 keeps the failing attempt short.
        var db = new APISecurity.GEODatabase("Server=127.0.0.1,1;Database=SecurityDB;User Id=svc;Password=pw;Encrypt=False;Connect Timeout=3;");
        var error = Assert.Throws<InvalidOperationException>(() => db.Open());
        // Open wraps the driver's SqlException as the inner exception of an
        // InvalidOperationException.
        Assert.IsType<SqlException>(error.InnerException);
    }
}
