/*
 * Provides shared database helpers: connection-string construction, input objects whose fields
 * mirror the logging and access-history arguments, a database wrapper, per-facility connection
 * settings, and an application layer that reads facility data. BuildSecurityDBConnectionString and
 * FacilityDatabase.BuildConnectionString both go through BuildEnhancedConnectionString, so pooling
 * and timeout defaults are set in one place. GEODatabase here creates its connection only in Open,
 * so Open must run before commands execute and before the object is handed to GEOApplicationLayer
 * if logging is wanted. GEOApplicationLayer caches facility settings for 15 minutes in
 * MemoryCache.Default and reports failures as null.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using System.Data;
using System.Net.Http.Headers;

namespace wsShared
{
    public class Global
    {
        /// <summary>
        /// Builds an enhanced SQL Server connection string with connection pooling and reliability settings
        /// </summary>
        public static string BuildEnhancedConnectionString(string server, string database, string userId, string password,
            int minPoolSize = 5, int maxPoolSize = 100, int connectionTimeout = 30, int connectionLifetime = 300)
        {
            // Values are inserted as given. With the defaults the tail reads "Pooling=true;Min
            // Pool Size=5;Max Pool Size=100;Connection Timeout=30;Connection Lifetime=300;".
            // TrustServerCertificate=False makes SqlClient validate the server certificate on
            // encrypted connections, and both timeout values are in seconds.
            return $"Server={server};Database={database};User Id={userId};Password={password};" +
                $"TrustServerCertificate=False;" +
                $"Pooling=true;Min Pool Size={minPoolSize};Max Pool Size={maxPoolSize};" +
                $"Connection Timeout={connectionTimeout};Connection Lifetime={connectionLifetime};";
        }

        /// <summary>
        /// Builds a connection string for the security database using environment variables
        /// Falls back to provided connection string if environment variables are not set
        /// </summary>
        public static string BuildSecurityDBConnectionString(string fallbackConnectionString = null)
        {
            // All four GEOTRACK_SECURITY_DB_* variables must be set and non-empty; if any is
            // missing the fallback is returned unchanged, and it is null when none was passed.
            // Only after that are the pool variables read. Each pool variable falls back on its
            // own, so a missing or non-numeric GEOTRACK_DB_MAX_POOL_SIZE such as "abc" gives 100,
            // while "50" gives 50.
            string serverName = Environment.GetEnvironmentVariable("GEOTRACK_SECURITY_DB_SERVER");
            string databaseName = Environment.GetEnvironmentVariable("GEOTRACK_SECURITY_DB_NAME");
            string userId = Environment.GetEnvironmentVariable("GEOTRACK_SECURITY_DB_USER");
            string password = Environment.GetEnvironmentVariable("GEOTRACK_SECURITY_DB_PASSWORD");

            // If environment variables are not set, return fallback connection string
            if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(databaseName) ||
                string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
            {
                return fallbackConnectionString;
            }

            // Read optional pool settings from environment variables
            int minPoolSize = int.TryParse(Environment.GetEnvironmentVariable("GEOTRACK_DB_MIN_POOL_SIZE"), out int parsedMinPoolSize) ? parsedMinPoolSize : 5;
            int maxPoolSize = int.TryParse(Environment.GetEnvironmentVariable("GEOTRACK_DB_MAX_POOL_SIZE"), out int parsedMaxPoolSize) ? parsedMaxPoolSize : 100;
            int timeout = int.TryParse(Environment.GetEnvironmentVariable("GEOTRACK_DB_CONNECTION_TIMEOUT"), out int parsedTimeout) ? parsedTimeout : 30;
            int lifetime = int.TryParse(Environment.GetEnvironmentVariable("GEOTRACK_DB_CONNECTION_LIFETIME"), out int parsedLifetime) ? parsedLifetime : 300;

            // Reached only when all four required values are present; the parsed or default pool
            // settings pass straight through.
            return BuildEnhancedConnectionString(serverName, databaseName, userId, password,
                minPoolSize,
                maxPoolSize,
                timeout,
                lifetime);
        }

        /// <summary>
        /// Its first five fields match the arguments of LogMessage; DestinationStore has no
        /// counterpart among those arguments.
        /// </summary>
        public class LogInput
        {
            public string? Source { get; set; }
            public string? Method { get; set; }
            public string? Message { get; set; }
            public int Severity { get; set; }
            public string? UserName { get; set; }

            public int DestinationStore { get; set; }
        }

        /// <summary>
        /// Its fields match the seven arguments of InsertUserAccesHistory, with HistoryDate kept as
        /// a string; DestinationStore again has no matching argument.
        /// </summary>
        public class UserAccessHistoryInput
        {
            public string? HistoryDate { get; set; }
            public string? resourceId { get; set; }
            public string? comments { get; set; }
            public string? fromClient { get; set; }
            public string? UserName { get; set; }
            public string? FacIdentifier { get; set; }
            public string? SessionId { get; set; }
            public int DestinationStore { get; set; }
        }

        /// <summary>
        /// Wraps one connection and one current command. The string constructor only stores the
        /// connection string, so _sqlConnection stays null until Open. Unlike
        /// APISecurity.GEODatabase, Open reports failure as false instead of throwing.
        /// </summary>
        public class GEODatabase
        {
            public SqlConnection? _sqlConnection { get; set; }
            public SqlCommand? _sqlCommand { get; set; }
            public string? ConnectionString { get; set; }

            public GEODatabase() { }

            public GEODatabase(string DBConnectionString)
            {
                this.ConnectionString = DBConnectionString;
            }

            /// <summary>
            /// 0 and any unknown value give StoredProcedure, and 1 gives Text. The command is bound
            /// to whatever _sqlConnection holds at this moment, so it can only execute after Open.
            /// </summary>
            public bool InitializeCommand(string sqlcommand, int CommandType)
            {
                try
                {
                    _sqlCommand = new SqlCommand(sqlcommand, this._sqlConnection);

                    switch (CommandType)
                    {
                        case 0:
                            _sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            break;
                        case 1:
                            _sqlCommand.CommandType = System.Data.CommandType.Text;
                            break;
                        default:
                            _sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            break;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }

            public bool Open()
            {
                try
                {

                    // Each call builds a new SqlConnection from ConnectionString, even when one is
                    // already open, so a Logger or command created earlier keeps referring to the
                    // previous connection object. Any failure, including a null or malformed
                    // ConnectionString, returns false.
                    _sqlConnection = new SqlConnection(ConnectionString);
                    _sqlConnection.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }

            }

            public bool Close()
            {
                try
                {
                    // Before Open, _sqlConnection is null; the resulting exception is caught and
                    // returned as false.
                    if (_sqlConnection.State != System.Data.ConnectionState.Closed)
                        _sqlConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            /// <summary>
            /// A null connection, before Open, causes an exception that is caught and reported as
            /// not open (false).
            /// </summary>
            public bool IsOpen()
            {
                try
                {
                    // Broken and Connecting count as open here as well.
                    if (_sqlConnection.State != System.Data.ConnectionState.Closed)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Connection settings for one facility, filled from the spGetDatabaseInformation columns
        /// in constructor order and cached by GetFacilityDBConfiguration.
        /// </summary>
        public class FacilityDatabase
        {
            public string? _DBNAME { get; set; }
            public string? _DBSERVER { get; set; }
            public string? _DBPASSWORD { get; set; }
            public string? _DBUSER { get; set; }
            public string? _DBTYPE { get; set; }

            public FacilityDatabase(string DBSERVER, string DBNAME, string DBUSER, string DBPASSWORD, string DBTYPE)
            {
                this._DBSERVER = DBSERVER;
                this._DBNAME = DBNAME;
                this._DBUSER = DBUSER;
                this._DBPASSWORD = DBPASSWORD;
                this._DBTYPE = DBTYPE;
            }

            /// <summary>
            /// Uses the default pool settings of BuildEnhancedConnectionString (5, 100, 30, 300);
            /// _DBTYPE does not affect the result.
            /// </summary>
            public string BuildConnectionString()
            {
                return Global.BuildEnhancedConnectionString(_DBSERVER, _DBNAME, _DBUSER, _DBPASSWORD);
            }
        }

        /// <summary>
        /// Reads facility data through a shared GEODatabase. A Logger is made only if that
        /// GEODatabase already holds a connection, which here means Open was called first;
        /// otherwise the logging helpers return true and write nothing.
        /// </summary>
        public class GEOApplicationLayer
        {
            private GEODatabase _db;
            private Logger _logger;

            public GEOApplicationLayer(GEODatabase DBObject)
            {
                _db = DBObject;
                if (_db != null && _db._sqlConnection != null)
                {
                    _logger = new Logger(_db._sqlConnection);
                }
            }

            /// <summary>
            /// Sets the database connection used by this layer.
            /// </summary>
            public void SetConnection(GEODatabase DBConnection)
            {
                _db = DBConnection;
                if (_db != null && _db._sqlConnection != null)
                {
                    _logger = new Logger(_db._sqlConnection);
                }
            }

            /// <summary>
            /// Follows the same flow and cache key as the APISecurity version and shares its
            /// entries in MemoryCache.Default; errors are logged with source "GEOShared". Returns
            /// null when no row exists or anything throws.
            /// </summary>
            public FacilityDatabase GetFacilityDBConfiguration(string FacIdentifier, string UserName)
            {
                try
                {
                    //try to get the facility database configuration from the cache
                    var cacheKey = $"FacilityDBConfig_{FacIdentifier}";
                    var cache = System.Runtime.Caching.MemoryCache.Default;

                    var facilityDB = cache.Get(cacheKey) as FacilityDatabase;
                    if (facilityDB != null)
                    {
                        return facilityDB;
                    }
                    if (_db.InitializeCommand("spGetDatabaseInformation", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("FacIdentifier", FacIdentifier);
                        using SqlDataReader sqlDataReader = _db._sqlCommand.ExecuteReader();
                        if (sqlDataReader.HasRows)
                        {
                            sqlDataReader.Read();
                            facilityDB = new FacilityDatabase(sqlDataReader.GetString(0), sqlDataReader.GetString(1), sqlDataReader.GetString(2), sqlDataReader.GetString(3), sqlDataReader.GetString(4));
                        }
                        sqlDataReader.Close();
                        _db._sqlCommand.Dispose();
                        _db._sqlCommand = null;
                    }
                    if (facilityDB != null)
                    {
                        // Cache the result for future requests
                        var cachePolicy = new System.Runtime.Caching.CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(15)
                        };
                        cache.Set(cacheKey, facilityDB, cachePolicy);
                    }
                    return facilityDB;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOShared", "GetFacilityDBConfiguration", ex.Message, (int)Logger.LogLevel.Error, UserName);
                    return null;
                }
            }

            /// <summary>
            /// Loads the rows returned by spGetSubjectFacialSignature for the profile and facility
            /// into a DataTable named "SubjectSignatures". If the command cannot be initialized,
            /// the table comes back empty rather than null; null means an exception was caught and
            /// logged.
            /// </summary>
            public DataTable GetSubjectFacialSignature(string ProfileId, string Facidentifier, string UserName)
            {
                try
                {
                    DataTable myDataTable = new DataTable("SubjectSignatures");
                    if (_db.InitializeCommand("spGetSubjectFacialSignature", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("ProfileId", ProfileId);
                        _db._sqlCommand.Parameters.AddWithValue("FacIdentifier", Facidentifier);

                        using var reader = _db._sqlCommand.ExecuteReader();
                        // Load builds the columns from the reader's schema, so the table's shape
                        // follows whatever the procedure returns.
                        myDataTable.Load(reader);
                        reader.Close();

                        _db._sqlCommand.Dispose();

                        _db._sqlCommand = null;
                    }
                    return myDataTable;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOShared", "GetSubjectFacialSignature", ex.Message, (int)Logger.LogLevel.Error, UserName);
                    return null;
                }
            }

            #region Logger Methods

            /// <summary>
            /// Logs a message. Delegates to the Logger class.
            /// </summary>
            public bool LogMessage(string Source, string Method, string Message, int Severity, string UserName)
            {
                // With no Logger this returns true without writing anything, and so do the other
                // helpers in this region.
                if (_logger == null) return true;
                return _logger.LogMessage(Source, Method, Message, Severity, UserName);
            }

            /// <summary>
            /// Logs a message asynchronously. Delegates to the Logger class.
            /// </summary>
            public async Task<bool> LogMessageAsync(string Source, string Method, string Message, int Severity, string UserName, CancellationToken cancellationToken = default)
            {
                if (_logger == null) return true;
                return await _logger.LogMessageAsync(Source, Method, Message, Severity, UserName, cancellationToken);
            }

            /// <summary>
            /// Inserts user access history. Delegates to the Logger class.
            /// </summary>
            public bool InsertUserAccesHistory(string HistoryDate, string resourceId, string comments, string fromClient, string UserName, string FacIdentifier, string SessionId)
            {
                if (_logger == null) return true;
                return _logger.InsertUserAccessHistory(HistoryDate, resourceId, comments, fromClient, UserName, FacIdentifier, SessionId);
            }

            /// <summary>
            /// Inserts user access history asynchronously. Delegates to the Logger class.
            /// </summary>
            public async Task<bool> InsertUserAccessHistoryAsync(string HistoryDate, string resourceId, string comments, string fromClient, string UserName, string FacIdentifier, string SessionId, CancellationToken cancellationToken = default)
            {
                if (_logger == null) return true;
                return await _logger.InsertUserAccessHistoryAsync(HistoryDate, resourceId, comments, fromClient, UserName, FacIdentifier, SessionId, cancellationToken);
            }

            #endregion
        }
    }
}
