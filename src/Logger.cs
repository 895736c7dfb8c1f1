/*
 * Writes log entries and user-access history rows by calling stored procedures on a
 * caller-supplied SqlConnection. Each public method builds a new command into the shared
 * _sqlCommand property through InitializeDBCommand, adds parameters, executes it and clears the
 * property, so one instance should serve one call at a time. Log calls are filtered by comparing
 * Severity with CurrentLogLevel, which defaults to the static GlobalLogLevel, while history
 * inserts are written without any filter.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Runtime.Caching;

namespace wsShared
{
    public class Logger
    {
        // LogLevel Enums
        public enum LogLevel
        {
            Fatal = 0,
            Error = 1,
            Warning = 2,
            Informational = 3,
            Debug = 4,
            Verbose = 5
        }
        public LogLevel Level { get; set; }
        /// <summary>
        /// Default threshold for loggers built without an explicit level; Verbose admits every
        /// level.
        /// </summary>
        public static int GlobalLogLevel { get; set; } = (int)LogLevel.Verbose;
        /// <summary>
        /// Threshold for LogMessage and LogMessageAsync: with 2 (Warning), severities 0, 1 and 2
        /// are written and 3 to 5 are skipped.
        /// </summary>
        public int CurrentLogLevel { get; set; }
        public SqlConnection DBConnection { get; set; }
        public SqlCommand _sqlCommand { get; set; }
        /// <summary>
        /// The connection must already be open, since no method here opens or closes it.
        /// </summary>
        public Logger(int currentLogLevel, SqlConnection dBConnection)
        {
            CurrentLogLevel = currentLogLevel;
            this.DBConnection = dBConnection;
        }
        /// <summary>
        /// Copies GlobalLogLevel at construction, so later changes to the static value do not reach
        /// this instance.
        /// </summary>
        public Logger(SqlConnection dBConnection)
        {
            CurrentLogLevel = GlobalLogLevel;
            this.DBConnection = dBConnection;
        }
        /// <summary>
        /// Code 0 selects a stored procedure and 1 plain text; any other value also falls back to a
        /// stored procedure. Returns false only if building the command throws.
        /// </summary>
        private bool InitializeDBCommand(string sqlcommand, int CommandType)
        {
            try
            {
                _sqlCommand = new SqlCommand(sqlcommand, this.DBConnection);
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
            catch (Exception e)
            {
                return false;
            }
        }
        public bool LogMessage(string Source, string Method, string Message, int Severity, string UserName)
        {
            try
            {
                if (Severity <= CurrentLogLevel)
                {
                    if (InitializeDBCommand("spAddLog", 0))
                    {
                        _sqlCommand.Parameters.AddWithValue("@Source", Source);
                        _sqlCommand.Parameters.AddWithValue("@Method", Method);
                        _sqlCommand.Parameters.AddWithValue("@Message", Message);
                        _sqlCommand.Parameters.AddWithValue("@Severity", Severity);
                        _sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                        _sqlCommand.ExecuteNonQuery();
                        _sqlCommand.Cancel();
                        // Clearing the property after each execution leaves no command referenced
                        // between calls.
                        _sqlCommand = null;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any database error lands here and is still reported as true, so the result does
                // not tell written, skipped and failed entries apart.
                return true;
            }
        }
        /// <summary>
        /// Same flow as LogMessage with the execution awaited; a cancelled token raises an
        /// exception that the catch also turns into true.
        /// </summary>
        public async Task<bool> LogMessageAsync(string Source, string Method, string Message, int Severity,
            string UserName, CancellationToken cancellationToken = default)
        {
            try
            {
                if (Severity <= CurrentLogLevel)
                {
                    if (InitializeDBCommand("spAddLog", 0))
                    {
                        _sqlCommand.Parameters.AddWithValue("@Source", Source);
                        _sqlCommand.Parameters.AddWithValue("@Method", Method);
                        _sqlCommand.Parameters.AddWithValue("@Message", Message);
                        _sqlCommand.Parameters.AddWithValue("@Severity", Severity);
                        _sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                        await _sqlCommand.ExecuteNonQueryAsync(cancellationToken);
                        _sqlCommand.Cancel();
                        _sqlCommand = null;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                return true;
            }
        }
        /// <summary>
        /// Writes one history row; every argument, including the date, is sent as a string
        /// parameter, so any conversion to other types happens on the server.
        /// </summary>
        public bool InsertUserAccessHistory(string HistoryDate, string resourceId, string comments, string fromClient, string UserName, string FacIdentifier, string SessionId)
        {
            try
            {
                if (InitializeDBCommand("spInsertUserAccessHistory", 0))
                {
                    _sqlCommand.Parameters.AddWithValue("@DtTime", HistoryDate);
                    _sqlCommand.Parameters.AddWithValue("@resourceId", resourceId);
                    _sqlCommand.Parameters.AddWithValue("@comments", comments);
                    _sqlCommand.Parameters.AddWithValue("@fromClient", fromClient);
                    _sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                    _sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                    _sqlCommand.Parameters.AddWithValue("@SessionId", SessionId);
                    _sqlCommand.ExecuteNonQuery();
                    _sqlCommand.Cancel();
                    _sqlCommand = null;
                }
                return true;
            }
            catch (Exception e)
            {
                // Unlike the log methods, a failure here returns false.
                return false;
            }
        }

        /// <summary>
        /// Async twin of InsertUserAccessHistory; cancellation also surfaces as false.
        /// </summary>
        public async Task<bool> InsertUserAccessHistoryAsync(string HistoryDate, string resourceId, string comments,
            string fromClient, string UserName, string FacIdentifier, string SessionId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (InitializeDBCommand("spInsertUserAccessHistory", 0))
                {
                    _sqlCommand.Parameters.AddWithValue("@DtTime", HistoryDate);
                    _sqlCommand.Parameters.AddWithValue("@resourceId", resourceId);
                    _sqlCommand.Parameters.AddWithValue("@comments", comments);
                    _sqlCommand.Parameters.AddWithValue("@fromClient", fromClient);
                    _sqlCommand.Parameters.AddWithValue("@UserName", UserName);
                    _sqlCommand.Parameters.AddWithValue("@FacIdentifier", FacIdentifier);
                    _sqlCommand.Parameters.AddWithValue("@SessionId", SessionId);
                    await _sqlCommand.ExecuteNonQueryAsync(cancellationToken);
                    _sqlCommand.Cancel();
                    _sqlCommand = null;
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
