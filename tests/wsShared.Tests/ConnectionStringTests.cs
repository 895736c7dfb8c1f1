/*
 * Checks how Global.BuildSecurityDBConnectionString chooses between the GEOTRACK_* environment
 * variables and its fallback argument. Each test sets process environment variables. The snapshot
 * taken at construction and the restore in Dispose keep one test's values from reaching the next,
 * and the assembly attribute keeps tests from running at the same time.
 */
using Microsoft.Data.SqlClient;
using wsShared;
using Xunit;

// Environment variables are process-wide, and the library's own connection code reads them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectionStringTests : IDisposable
{
    private static readonly string[] Names =
    {
        "GEOTRACK_SECURITY_DB_SERVER", "GEOTRACK_SECURITY_DB_NAME", "GEOTRACK_SECURITY_DB_USER", "GEOTRACK_SECURITY_DB_PASSWORD",
        "GEOTRACK_DB_MIN_POOL_SIZE", "GEOTRACK_DB_MAX_POOL_SIZE", "GEOTRACK_DB_CONNECTION_TIMEOUT", "GEOTRACK_DB_CONNECTION_LIFETIME",
    };
    /// <summary>
    /// xUnit builds a new instance for each test, so this captures the values from before that
    /// test, including null for unset variables, and Dispose writes them back.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);

    public void Dispose()
    {
        foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
    }

    private static void SetSecurityVariables()
    {
        Environment.SetEnvironmentVariable("GEOTRACK_SECURITY_DB_SERVER", "db1");
        Environment.SetEnvironmentVariable("GEOTRACK_SECURITY_DB_NAME", "Security");
        Environment.SetEnvironmentVariable("GEOTRACK_SECURITY_DB_USER", "svc");
        Environment.SetEnvironmentVariable("GEOTRACK_SECURITY_DB_PASSWORD", "pw");
    }

    [Fact]
    public void BuildSecurityDBConnectionString_UsesTheEnvironmentAndPoolSettings()
    {
        SetSecurityVariables();
        Environment.SetEnvironmentVariable("GEOTRACK_DB_MIN_POOL_SIZE", "2");
        Environment.SetEnvironmentVariable("GEOTRACK_DB_MAX_POOL_SIZE", "many");
        Environment.SetEnvironmentVariable("GEOTRACK_DB_CONNECTION_TIMEOUT", "7");
        Environment.SetEnvironmentVariable("GEOTRACK_DB_CONNECTION_LIFETIME", null);

        // "2" and "7" are used as given, while the unparsable "many" and the unset lifetime become
        // 100 and 300. The "fallback" argument is ignored because all four security variables are
        // set.
        Assert.Equal(Global.BuildEnhancedConnectionString("db1", "Security", "svc", "pw", 2, 100, 7, 300),
            Global.BuildSecurityDBConnectionString("fallback"));
        Assert.Contains("Min Pool Size=2;Max Pool Size=100;Connection Timeout=7;Connection Lifetime=300;",
            Global.BuildSecurityDBConnectionString("fallback"));
        Assert.False(new SqlConnectionStringBuilder(Global.BuildSecurityDBConnectionString("fallback")).TrustServerCertificate);
    }

    [Fact]
    public void BuildSecurityDBConnectionString_FallsBackWhenOneVariableIsMissing()
    {
        SetSecurityVariables();
        // An empty password counts as missing, so the argument comes back unchanged, and with no
        // argument the result is null.
        Environment.SetEnvironmentVariable("GEOTRACK_SECURITY_DB_PASSWORD", "");
        Assert.Equal("Server=x;", Global.BuildSecurityDBConnectionString("Server=x;"));
        Assert.Null(Global.BuildSecurityDBConnectionString());
    }
}
