// Stand-in for the SQL Server security database, used to run and test wsShared on machines
// without one: in-memory tables, written and read only by the stored procedures the library calls.
using System.Globalization;
using System.Text.Json;

namespace SecurityServer;

/// <summary>What a procedure answers: a result set (Columns and Rows), or only the rows it affected.</summary>
public sealed record ProcedureResult(string[]? Columns, List<string?[]> Rows, int Count);

public sealed class SecurityDatabase
{
    private readonly Dictionary<string, List<Dictionary<string, object?>>> _tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the rows that no library procedure writes (facility databases, facial signatures)
    /// and any keys or tokens from a JSON file: an object of table names, each an array of rows.
    /// </summary>
    public static SecurityDatabase Load(string seedPath)
    {
        var db = new SecurityDatabase();
        var seed = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, JsonElement>>>>(File.ReadAllText(seedPath))!;
        foreach (var (table, rows) in seed)
            foreach (var row in rows)
                db.Insert(table, row.ToDictionary(c => c.Key, c => c.Value.ValueKind == JsonValueKind.Number ? c.Value.GetInt32() : (object?)c.Value.GetString()));
        return db;
    }

    public void Insert(string table, IDictionary<string, object?> row)
    {
        lock (_tables)
        {
            if (!_tables.TryGetValue(table, out var rows)) _tables[table] = rows = new();
            rows.Add(new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase));
        }
    }

    public List<Dictionary<string, object?>> Rows(string table)
    {
        lock (_tables) return _tables.TryGetValue(table, out var rows) ? rows.ToList() : new();
    }

    /// <summary>The rule of spValidateAPISessionToken: stored for that facility and user, not expired, not invalidated.</summary>
    public bool IsTokenLive(string? facIdentifier, string? userName, string? securityToken) =>
        Rows("SecurityTokens").Any(r => IsLive(r, facIdentifier, userName, securityToken));

    private static bool IsLive(Dictionary<string, object?> token, object? facIdentifier, object? userName, object? securityToken) =>
        Equals(token["FacIdentifier"], facIdentifier) && Equals(token["UserName"], userName) && Equals(token["SecurityToken"], securityToken)
        && DateTime.Now <= Date(token["ExpirationDt"]) && !token.ContainsKey("Invalidated");

    /// <summary>Runs one stored procedure; null when there is no such procedure.</summary>
    public ProcedureResult? Call(string procedure, Dictionary<string, object?> p)
    {
        object? Get(string name) => p.GetValueOrDefault(name);
        bool Same(Dictionary<string, object?> row, params string[] names) => names.All(n => Equals(row.GetValueOrDefault(n), Get(n)));

        var result = procedure switch
        {
            "spInsertFacilityAPIKey" => Store("FacilityAPIKeys", p),
            "spValidateAPIKey" => Select("FacilityAPIKeys", new[] { "FacIdentifier", "GAPIKey" },
                r => Same(r, "GAPIKey", "FacIdentifier") && Date(r["IssueDt"]) <= DateTime.Now && DateTime.Now <= Date(r["ExpirationDt"])),
            "spInsertSecurityToken" => Store("SecurityTokens", p),
            "spValidateAPISessionToken" => Select("SecurityTokens", new[] { "FacIdentifier", "UserName", "SecurityToken" },
                r => IsLive(r, Get("FacIdentifier"), Get("UserName"), Get("SecurityToken"))),
            "spInValidateSecurityToken" => Invalidate(Get("SecurityToken")),
            "spGetDatabaseInformation" => Select("FacilityDatabases", new[] { "Server", "DatabaseName", "User", "Password", "Type" },
                r => Same(r, "FacIdentifier")),
            "spGetSubjectFacialSignature" => Select("FacialSignatures", new[] { "ProfileId", "FacIdentifier", "Signature" },
                r => Same(r, "ProfileId", "FacIdentifier")),
            "spAddLog" => Store("Logs", p),
            "spInsertUserAccessHistory" => Store("UserAccessHistory", p),
            _ => null,
        };
        string call = $"{procedure}({string.Join(", ", p.Select(kv => $"@{kv.Key}={Text(kv.Value) ?? "NULL"}"))})";
        Console.WriteLine(result == null ? $"{call} -> no such procedure"
            : $"{call} -> {result.Count} row(s) {(result.Columns != null ? "returned" : "affected")}");
        return result;
    }

    private ProcedureResult Store(string table, Dictionary<string, object?> row)
    {
        Insert(table, row);
        return new ProcedureResult(null, new(), 1);
    }

    private ProcedureResult Select(string table, string[] columns, Func<Dictionary<string, object?>, bool> where)
    {
        var rows = Rows(table).Where(where).Select(r => columns.Select(c => Text(r.GetValueOrDefault(c))).ToArray()).ToList();
        return new ProcedureResult(columns, rows, rows.Count);
    }

    private ProcedureResult Invalidate(object? securityToken)
    {
        lock (_tables)
        {
            var rows = _tables.GetValueOrDefault("SecurityTokens")?.Where(r => Equals(r["SecurityToken"], securityToken)).ToList() ?? new();
            rows.ForEach(r => r["Invalidated"] = DateTime.Now);
            return new ProcedureResult(null, new(), rows.Count);
        }
    }

    private static DateTime Date(object? value) => Convert.ToDateTime(value, CultureInfo.InvariantCulture);

    private static string? Text(object? value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
}
