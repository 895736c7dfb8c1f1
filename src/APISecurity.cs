/*
 * Checks facility API keys and session tokens against a SQL Server database through stored
 * procedures, and can also check a token remotely over HTTP. GEODatabase owns one connection and
 * the command currently being built on it. GEOApplicationLayer borrows that GEODatabase: each call
 * builds a command with InitializeCommand, runs it, then disposes and clears it so the next call
 * can build its own. Session tokens confirmed by the database are kept for 30 minutes in a
 * caller-supplied ObjectCache or IMemoryCache under a key from BuildTokenCacheKey. Facility
 * database settings are kept for 15 minutes in the process-wide MemoryCache.Default. Most methods
 * catch their exceptions and report false, null or a message instead of throwing; GEODatabase.Open
 * rethrows.
 */
using System.Runtime.Caching;
using System.Text;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Microsoft.Extensions.Caching.Memory;

namespace wsShared
{
    public class APISecurity
    {
        public SqlConnection? DBConnection { get; set; }

        public APISecurity() { }
        /// <summary>
        /// Request body for the authentication calls; the code here sets or checks the Action
        /// values "GENERATEKEY", "AUTH" and "VALIDATE". The empty parentheses are a C# 12 primary
        /// constructor with no parameters, so the object is created with new AuthenticateRequest()
        /// and filled through its setters.
        /// </summary>
        public class AuthenticateRequest()
        {
            public string? Action { get; set; }
            
            public string? GeneratorKey { get; set; }
            public string? FacIdentifier { get; set; }

            public string? UserName { get; set; }
            public string? GAPIKey { get; set; }
        }

        /// <summary>
        /// Reply read by ValidateSecurityToken, which inspects only ResponseMessage and treats a
        /// token as valid only when it equals "VALID TOKEN" exactly.
        /// </summary>
        public class AuthenticateResponse()
        {
            public string? SecurityToken { get; set; }
            public string? ResponseCode { get; set; }
            public string? ResponseMessage { get; set; }            
        }


        /// <summary>
        /// Wraps one SqlConnection and one current command. _sqlCommand holds a single command at a
        /// time: each GEOApplicationLayer method creates it with InitializeCommand, adds
        /// parameters, executes it, then disposes it and sets it to null, so calls on the same
        /// instance must not overlap.
        /// </summary>
        public class GEODatabase
        {
            public SqlConnection? _sqlConnection { get; set; }
            public SqlCommand? _sqlCommand { get; set; }

            public string? ConnectionString { get; set; }


            public GEODatabase() { }

            /// <summary>
            /// Adopts an existing connection without opening it and leaves ConnectionString null.
            /// </summary>
            public GEODatabase(SqlConnection DBConnection)
            {
                _sqlConnection = DBConnection;
            }

            /// <summary>
            /// Creates the SqlConnection at once, so _sqlConnection is non-null from construction
            /// and a GEOApplicationLayer built on this object gets a Logger. With autoOpen true, a
            /// failed Open throws out of the constructor as InvalidOperationException.
            /// </summary>
            public GEODatabase(string DBConnectionString, bool autoOpen = false)
            {
                this.ConnectionString = DBConnectionString;
                _sqlConnection = new SqlConnection(ConnectionString);
                if (autoOpen)
                {
                    this.Open();
                }
            }

            /// <summary>
            /// Replaces _sqlCommand with a new command bound to the current connection, without
            /// executing it. CommandType 0 selects a stored procedure and 1 plain text; any other
            /// value falls back to a stored procedure, so 2 or -1 behave like 0. Returns false only
            /// if building or configuring the command throws.
            /// </summary>
            public bool InitializeCommand(string sqlcommand, int CommandType)
            {
                try
                {
                    _sqlCommand = new SqlCommand(sqlcommand, _sqlConnection);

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

            /// <summary>
            /// Opens a database connection. If connection is already open, returns true.
            /// If connection is broken, creates a new connection.
            /// Throws InvalidOperationException on connection failure with detailed error information.
            /// </summary>
            public bool Open()
            {
                try
                {
                    if (_sqlConnection != null && _sqlConnection.State == System.Data.ConnectionState.Open)
                    {
                        return true; // Already open
                    }

                    // Create new connection if current one is null or broken
                    if (_sqlConnection == null || _sqlConnection.State == System.Data.ConnectionState.Broken)
                    {
                        _sqlConnection = new SqlConnection(ConnectionString);
                    }

                    // Reached either for the existing object in a non-open, non-broken state or
                    // for the connection just created above.
                    _sqlConnection.Open();
                    return true;
                }
                catch (SqlException sqlEx)
                {
                    // Build specific SQL error details
                    var errorDetails = $"SQL Error {sqlEx.Number}: {sqlEx.Message}";
                    // The server name is appended only when SqlClient reported one, giving "Failed
                    // to open database connection. SQL Error <number>: <message> | Server:
                    // <server>"; the SqlException stays available as InnerException.
                    if (!string.IsNullOrEmpty(sqlEx.Server))
                        errorDetails += $" | Server: {sqlEx.Server}";

                    // Re-throw with enhanced message
                    throw new InvalidOperationException(
                        $"Failed to open database connection. {errorDetails}", sqlEx);
                }
                catch (Exception ex)
                {
                    // Re-throw with context
                    throw new InvalidOperationException(
                        $"Failed to open database connection: {ex.Message}", ex);
                }
            }

            /// <summary>
            /// Closes only when a connection exists and is not already Closed, so a second call, or
            /// a call with no connection, still returns true. False means Close itself threw.
            /// </summary>
            public bool Close()
            {
                try
                {
                    if (_sqlConnection != null && _sqlConnection.State != System.Data.ConnectionState.Closed)
                        _sqlConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            /// <summary>
            /// As in Global, a null connection causes an exception that is caught and reported as
            /// not open (false).
            /// </summary>
            public bool IsOpen()
            {
                try
                {
                    // Every state other than Closed counts as open, including Broken and
                    // Connecting.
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
        /// Runs the security operations on a shared GEODatabase. A Logger is created only when the
        /// GEODatabase passed in already has a connection object; without one, every logging helper
        /// returns true and writes nothing.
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
            /// Leaves _db and _logger null until SetConnection is called; a method that reaches _db
            /// before then throws internally and reports false or null through its catch.
            /// </summary>
            public GEOApplicationLayer() { }

            /// <summary>
            /// Sets the database connection used by this layer.
            /// </summary>
            public void SetConnection(GEODatabase DBConnection)
            {
                _db = DBConnection;
                // A null argument, or one without a connection, leaves any earlier Logger in
                // place, still bound to the connection it was created with.
                if (_db != null && _db._sqlConnection != null)
                {
                    _logger = new Logger(_db._sqlConnection);
                }
            }

            /// <summary>
            /// Returns null when the request passes, otherwise a short reason. For GENERATEKEY,
            /// FacIdentifier must be 6 to 8 characters ("ABC123" passes, "ABC12" and "ABC123456"
            /// fail), GeneratorKey must not be the empty string, and GAPIKey must be null or empty.
            /// For AUTH only an empty-string GAPIKey is rejected. Any other Action, including null,
            /// returns null. A null FacIdentifier makes the Length check throw, and the catch
            /// returns the exception message, so callers should treat any non-null result as a
            /// rejection.
            /// </summary>
            public string ValidateRequestObject(AuthenticateRequest value)
            {
                string? ReturnValue = null;
                try
                {
                    if (value.Action == "GENERATEKEY")
                    {
                        if (value.FacIdentifier == "" || value.FacIdentifier.Length < 6 || value.FacIdentifier.Length > 8)
                        {
                            ReturnValue = "INVALID FACIDENTIFIER";
                        }
                        else if (value.GeneratorKey == "")
                        {
                            ReturnValue = "INVALID GENERATORKEY";
                        }
                        else if (value.GAPIKey != "" && value.GAPIKey != null)
                        {
                            ReturnValue = "GAPIKEY IS NOT EMPTY";
                        }
                    }
                    else if (value.Action == "AUTH")
                    {
                        if (value.GAPIKey == "")
                        {
                            ReturnValue = "GAPIKEY IS EMPTY";
                        }
                        else
                        {
                            ReturnValue = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReturnValue = ex.Message;
                }
                return ReturnValue;
            }

            /// <summary>
            /// Runs spValidateAPIKey with the key and facility and returns true when the procedure
            /// yields at least one row; no column values are used. Returns false when the command
            /// cannot be initialized, and false after logging when anything throws.
            /// </summary>
            public bool ValidateAPIKey(string GAPIKey, string FacIdentifier)
            {
                try
                {
                    bool ReturnValue = false;
                    LogMessage("GEOAPISecurity", "ValidateAPIKey", $"VALIDATE API KEY FOR FACILITY: " + FacIdentifier,(int)Logger.LogLevel.Fatal, "");
                    if (_db.InitializeCommand("spValidateAPIKey", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@GAPIKey", GAPIKey);
                        _db._sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                        DbDataReader DBReader;

                        DBReader = _db._sqlCommand.ExecuteReader();
                        DBReader.Read();
                        if (DBReader.HasRows)
                        {
                            ReturnValue = true;
                        }
                        else
                        {
                            ReturnValue = false;
                        }
                        // The reader is closed before the command is disposed so the connection is
                        // free for the next command; SqlClient allows only one open reader per
                        // connection unless MARS is enabled.
                        DBReader.Close();
                        _db._sqlCommand.Dispose();
                        _db._sqlCommand = null;
                    }
                    return ReturnValue;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "ValidateAPIKey", ex.Message,(int)Logger.LogLevel.Error, "");
                    return false;
                }
            }
            /// <summary>
            /// Prefixing the user name's length keeps the two parts apart when either contains a
            /// colon. User "a:b" with facility "c" gives "3:a:b:c", while user "a" with facility
            /// "b:c" gives "1:a:b:c". A null user becomes "", so (null, "FAC01") gives "0::FAC01".
            /// </summary>
            private static string BuildTokenCacheKey(string UserName, string FacIdentifier)
            {
                string user = UserName ?? "";
                return user.Length + ":" + user + ":" + FacIdentifier;
            }

            /// <summary>
            /// Checks the cache first and falls back to spValidateAPISessionToken. A cached entry
            /// equal to SecurityToken returns true at once; a missing, empty or different entry
            /// goes on to the database. When the database returns a row, the token is stored under
            /// the same key, replacing any earlier token for that user and facility, so only the
            /// most recently confirmed token is served from the cache.
            /// </summary>
            public bool ValidateAPISessionToken(string FacIdentifier, string SecurityToken, string UserName, ObjectCache ObjCache)
            {
                try
                {
                    bool ReturnValue = false;

                    //GET FROM CACHE TO FAST PROCESSING
                    try
                    {
                        if (ObjCache.Get(BuildTokenCacheKey(UserName, FacIdentifier)) != null)
                        {
                            string? CacheData = ObjCache.Get(BuildTokenCacheKey(UserName, FacIdentifier)).ToString();
                            if (!string.IsNullOrEmpty(CacheData))
                            {
                                if (CacheData == SecurityToken)
                                {
                                    // Rewriting the entry moves its absolute expiry to 30 minutes
                                    // from now, so a token checked at least every 30 minutes keeps
                                    // skipping the database.
                                    ObjCache.Set(BuildTokenCacheKey(UserName, FacIdentifier), SecurityToken, DateTime.Now.AddMinutes(30), null);
                                    return true;
                                }
                            }
                           
                        }
                    }catch(Exception ex)
                    {
                        //Just loose the cache
                        LogMessage("GEOAPISecurity", "ValidateAPISessionToken", ex.Message, (int)Logger.LogLevel.Error, "");
                    }

                    LogMessage("GEOAPISecurity", "ValidateAPISessionToken", $"VALIDATE SECURITY TOKEN FOR FACILITY: " + FacIdentifier,(int)Logger.LogLevel.Fatal, "");
                    // If the command cannot be initialized, ReturnValue stays false and nothing is
                    // cached.
                    if (_db.InitializeCommand("spValidateAPISessionToken", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                        _db._sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                        _db._sqlCommand.Parameters.AddWithValue("@SecurityToken", SecurityToken);
                        DbDataReader DBReader;

                        DBReader = _db._sqlCommand.ExecuteReader();

                        DBReader.Read();
                        if (DBReader.HasRows)
                        {
                            //save locally a cache for performance reasons (save round trips to the db)
                            ObjCache.Set(BuildTokenCacheKey(UserName, FacIdentifier), SecurityToken, DateTime.Now.AddMinutes(30), null);
                            ReturnValue = true;
                        }
                        else
                        {
                            ReturnValue = false;
                        }
                        DBReader.Close();
                        _db._sqlCommand.Dispose();
                        _db._sqlCommand = null;
                    }
                    return ReturnValue;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "ValidateAPISessionToken", ex.Message, (int)Logger.LogLevel.Error, "");
                    return false;
                }
            }

            /// <summary>
            /// Validates an API session token using IMemoryCache (ASP.NET Core recommended caching).
            /// </summary>
            public bool ValidateAPISessionToken(string FacIdentifier, string SecurityToken, string UserName, IMemoryCache memoryCache)
            {
                try
                {
                    bool ReturnValue = false;

                    // GET FROM IMemoryCache to fast validate
                    string cacheKey = BuildTokenCacheKey(UserName, FacIdentifier);
                    try
                    {
                        // A hit counts only when the cached value is non-empty and equal to
                        // SecurityToken; anything else goes on to the database, which overwrites
                        // the entry if it confirms the token.
                        if (memoryCache.TryGetValue(cacheKey, out string? cacheData))
                        {
                            if (!string.IsNullOrEmpty(cacheData) && cacheData == SecurityToken)
                            {
                                memoryCache.Set(cacheKey, SecurityToken, DateTime.Now.AddMinutes(30));
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Just lose the cache
                        LogMessage("GEOAPISecurity", "ValidateAPISessionToken", ex.Message, (int)Logger.LogLevel.Error, "");
                    }
                    // End of cache
                    LogMessage("GEOAPISecurity", "ValidateAPISessionToken", $"VALIDATE SECURITY TOKEN FOR FACILITY: " + FacIdentifier, (int)Logger.LogLevel.Fatal, "");
                    
                    if (_db.InitializeCommand("spValidateAPISessionToken", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                        _db._sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                        _db._sqlCommand.Parameters.AddWithValue("@SecurityToken", SecurityToken);
                        DbDataReader DBReader;

                        DBReader = _db._sqlCommand.ExecuteReader();

                        DBReader.Read();
                        if (DBReader.HasRows)
                        {
                            // save locally a cache for performance reasons (save round trips to the db)
                            memoryCache.Set(cacheKey, SecurityToken, DateTime.Now.AddMinutes(30));
                            ReturnValue = true;
                        }
                        else
                        {
                            ReturnValue = false;
                        }
                        DBReader.Close();
                        _db._sqlCommand.Dispose();
                        _db._sqlCommand = null;
                    }
                    return ReturnValue;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "ValidateAPISessionToken", ex.Message, (int)Logger.LogLevel.Error, "");
                    return false;
                }
            }

            /// <summary>
            /// Asks a remote endpoint whether SecurityToken is valid. The JSON body carries Action
            /// "VALIDATE", FacIdentifier and UserName, and the token travels in the
            /// G-Security-Token header. Returns true only for a success status whose body
            /// deserializes with ResponseMessage exactly "VALID TOKEN". Any other status, body or
            /// message gives false, and so does any exception, such as an invalid AuthUrl or a
            /// network failure, after it is logged.
            /// </summary>
            public async Task<Boolean> ValidateSecurityToken(string AuthUrl, string FacIdentifier, string UserName, string SecurityToken)
            {
                try
                {
                    AuthenticateResponse? RAuth = null;

                    //call the API Server to validate the token
                    var Request = new AuthenticateRequest();
                    Request.FacIdentifier = FacIdentifier;
                    Request.Action = "VALIDATE";
                    Request.UserName = UserName;

                    // GeneratorKey and GAPIKey are left unset, so Newtonsoft writes them as null
                    // under its default settings.
                    var Content = JsonConvert.SerializeObject(Request);
                    // A new HttpClient is created on each call and disposed when the call ends.
                    using var HttpClient = new HttpClient();
                    // PostAsync receives the full AuthUrl, so the request goes to that address;
                    // BaseAddress holds the same value.
                    HttpClient.BaseAddress = new Uri(AuthUrl);
                    HttpClient.DefaultRequestHeaders.Add("G-Security-Token", SecurityToken);
                    HttpContent HContent = new StringContent(Content, System.Text.Encoding.UTF8, "application/json");
                    using var Response = await HttpClient.PostAsync(AuthUrl, HContent);
                    string? sResponse = null;
                    if (Response.IsSuccessStatusCode)
                    {
                        sResponse = await Response.Content.ReadAsStringAsync();
                        if (sResponse != null)
                        {
                            RAuth = JsonConvert.DeserializeObject<AuthenticateResponse>(sResponse);
                            if (RAuth != null)
                            {
                                if (RAuth.ResponseMessage == "VALID TOKEN")
                                {
                                    return true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else { return false; }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "ValidateSecurityToken", ex.Message, (int)Logger.LogLevel.Error,"");
                    return false;
                }
            }

            /// <summary>
            /// Stores a new key for the facility through spInsertFacilityAPIKey. Returns true
            /// whenever nothing throws, which includes the case where InitializeCommand returned
            /// false and nothing was sent. False means an exception was caught and logged.
            /// </summary>
            public bool InsertFacilityAPIKey(string FacIdentifier, DateTime IssueDt, DateTime ExpirationDt, string GAPIKey)
            {
                try
                {
                    LogMessage("GEOAPISecurity", "InsertFacilityAPIKey", $"INSERTING NEW KEY FOR FACILITY: " + FacIdentifier,(int)Logger.LogLevel.Fatal, "");
                    if (_db.InitializeCommand("spInsertFacilityAPIKey", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                        _db._sqlCommand.Parameters.AddWithValue("@IssueDt", IssueDt);
                        _db._sqlCommand.Parameters.AddWithValue("@ExpirationDt", ExpirationDt);
                        _db._sqlCommand.Parameters.AddWithValue("@GAPIKey", GAPIKey);

                        _db._sqlCommand.ExecuteNonQuery();
                        _db._sqlCommand.Cancel();
                        _db._sqlCommand = null;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    LogMessage("GEOAPISecurity", "InsertFacilityAPIKey", e.Message, (int)Logger.LogLevel.Error,"");
                    return false;
                }
            }

            /// <summary>
            /// Like InsertFacilityAPIKey, this reports success when the command could not be
            /// initialized.
            /// </summary>
            public bool InsertSecurityToken(string FacIdentifier, DateTime IssueDt, DateTime ExpirationDt, string SecurityToken, string UserName, string GAPIKey, int MaxAPIRequestLimit)
            {
                try
                {
                    LogMessage("GEOAPISecurity", "InsertSecurityToken", $"INSERTING NEW SECURITY TOKEN: " + FacIdentifier,(int)Logger.LogLevel.Fatal, "");
                    if (_db.InitializeCommand("spInsertSecurityToken", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                        _db._sqlCommand.Parameters.AddWithValue("@IssueDt", IssueDt);
                        _db._sqlCommand.Parameters.AddWithValue("@ExpirationDt", ExpirationDt);
                        _db._sqlCommand.Parameters.AddWithValue("@SecurityToken", SecurityToken);
                        _db._sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                        _db._sqlCommand.Parameters.AddWithValue("@GAPIKey", GAPIKey);
                        // MaxAPIRequestLimit reaches the procedure under the parameter name
                        // @RequestLimit.
                        _db._sqlCommand.Parameters.AddWithValue("@RequestLimit", MaxAPIRequestLimit);
                        _db._sqlCommand.ExecuteNonQuery();
                        _db._sqlCommand.Cancel();
                        _db._sqlCommand = null;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "InsertSecurityToken", ex.Message, (int)Logger.LogLevel.Error,"");
                    return false;
                }
            }

            /// <summary>
            /// Marks the token invalid in the database through spInValidateSecurityToken. Tokens
            /// already cached by ValidateAPISessionToken stay valid until their 30-minute entries
            /// expire, while the database no longer confirms them.
            /// </summary>
            public bool InValidateSecurityToken(string SecurityToken)
            {
                try
                {
                    LogMessage("GEOAPISecurity", "InValidateSecurityToken", $"INVALIDATING SECURITY TOKEN", (int)Logger.LogLevel.Fatal, "");
                    if (_db.InitializeCommand("spInValidateSecurityToken", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("@SecurityToken", SecurityToken);
                        _db._sqlCommand.ExecuteNonQuery();
                        _db._sqlCommand.Cancel();
                        _db._sqlCommand = null;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "InValidateSecurityToken", ex.Message, (int)Logger.LogLevel.Error, "");
                    return false;
                }
            }

            #region Logger Methods

            /// <summary>
            /// Logs a message. Delegates to the Logger class.
            /// </summary>
            public bool LogMessage(string Source, string Method, string Message, int Severity, string UserName)
            {
                // With no Logger this returns true without writing, so a true result does not show
                // that anything was logged.
                if (_logger == null) return true;
                return _logger.LogMessage(Source, Method, Message, Severity, UserName);
            }

            /// <summary>
            /// Logs a message asynchronously. Delegates to the Logger class.
            /// </summary>
            public async Task<bool> LogMessageAsync(string Source, string Method, string Message, int Severity, string UserName, CancellationToken cancellationToken = default)
            {
                // Same rule as LogMessage: with no Logger the task completes with true and the
                // cancellation token is not used.
                if (_logger == null) return true;
                return await _logger.LogMessageAsync(Source, Method, Message, Severity, UserName, cancellationToken);
            }

            /// <summary>
            /// Inserts user access history. Delegates to the Logger class.
            /// </summary>
            public bool InsertUserAccessHistory(string HistoryDate, string resourceId, string comments, string fromClient,
                string UserName, string FacIdentifier, string SessionId)
            {
                if (_logger == null) return true;
                return _logger.InsertUserAccessHistory(HistoryDate, resourceId, comments, fromClient, UserName, FacIdentifier, SessionId);
            }

            /// <summary>
            /// Inserts user access history asynchronously. Delegates to the Logger class.
            /// </summary>
            public async Task<bool> InsertUserAccessHistoryAsync(string HistoryDate, string resourceId, string comments, string fromClient,
                string UserName, string FacIdentifier, string SessionId, CancellationToken cancellationToken = default)
            {
                if (_logger == null) return true;
                return await _logger.InsertUserAccessHistoryAsync(HistoryDate, resourceId, comments, fromClient, UserName, FacIdentifier, SessionId, cancellationToken);
            }

            #endregion

            /// <summary>
            /// Returns the stored connection settings for a facility, cached for 15 minutes in
            /// MemoryCache.Default under "FacilityDBConfig_" plus the identifier, e.g.
            /// "FacilityDBConfig_ABC123". The cache is process-wide, and
            /// Global.GEOApplicationLayer.GetFacilityDBConfiguration uses the same key and type, so
            /// an entry stored by either is returned by both. A hit returns without touching the
            /// database.
            /// </summary>
            public Global.FacilityDatabase? GetFacilityDBConfiguration(string FacIdentifier, string UserName)
            {
                try
                {
                    //try to get the facility database configuration from the cache
                    var cacheKey = $"FacilityDBConfig_{FacIdentifier}";
                    var cache = System.Runtime.Caching.MemoryCache.Default;

                    var facilityDB = cache.Get(cacheKey) as Global.FacilityDatabase;
                    if (facilityDB != null)
                    {
                        return facilityDB;
                    }
                    // Only the first row is used. Its first five columns must be non-null strings
                    // in the order server, name, user, password, type, matching the
                    // FacilityDatabase constructor; a null column makes GetString throw, which
                    // ends in the catch and returns null.
                    if (_db.InitializeCommand("spGetDatabaseInformation", 0))
                    {
                        _db._sqlCommand.Parameters.AddWithValue("FacIdentifier", FacIdentifier);
                        using SqlDataReader sqlDataReader = _db._sqlCommand.ExecuteReader();
                        if (sqlDataReader.HasRows)
                        {
                            sqlDataReader.Read();
                            facilityDB = new Global.FacilityDatabase(sqlDataReader.GetString(0), sqlDataReader.GetString(1), sqlDataReader.GetString(2), sqlDataReader.GetString(3), sqlDataReader.GetString(4));
                        }
                        sqlDataReader.Close();
                        _db._sqlCommand.Dispose();
                        _db._sqlCommand = null;
                    }
                    // A facility with no row is not cached, so every later call for it queries the
                    // database again. The expiry is absolute and is not extended by cache hits.
                    if (facilityDB != null)
                    {
                        // Cache the result for future requests
                        var cachePolicy = new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(15)
                        };
                        cache.Set(cacheKey, facilityDB, cachePolicy);
                    }
                    return facilityDB;
                }
                catch (Exception ex)
                {
                    LogMessage("GEOAPISecurity", "GetFacilityDBConfiguration", ex.Message, (int)Logger.LogLevel.Error, UserName);
                    return null;
                }
            }

        }
    }
}
