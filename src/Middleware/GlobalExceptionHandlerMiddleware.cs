/*
 * Catches exceptions thrown later in the pipeline, logs them through ILogger and then as an Error
 * entry through Logger in the security database, and finally writes a JSON 500 response. Each
 * request body is buffered before the pipeline runs so ExtractUserNameFromRequest can re-read it,
 * and route values or the path name the failing method. The stored entry always includes the
 * exception message, while the stack trace in both places and the message in the response appear
 * only in Development.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace wsShared.Middleware
{
    public class GlobalExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<GlobalExceptionHandlerMiddleware> _logger;
        private readonly IHostEnvironment _environment;
        private readonly IConfiguration _configuration;
        public GlobalExceptionHandlerMiddleware(
            RequestDelegate next,
            ILogger<GlobalExceptionHandlerMiddleware> logger,
            IHostEnvironment environment,
            IConfiguration configuration)
        {
            _next = next;
            _logger = logger;
            _environment = environment;
            _configuration = configuration;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Buffering makes the body seekable so it can be rewound and read again after the
            // endpoint consumed it; without it, setting Position later throws and the user name
            // falls back to "Unknown".
            context.Request.EnableBuffering();
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An unhandled exception occurred: {Message}", ex.Message);
                
                // Log exception to database
                await LogExceptionToDatabase(context, ex);
                
                // Database logging runs first and swallows its own errors, so the JSON 500
                // response is written even when logging fails.
                await HandleExceptionAsync(context, ex);
            }
        }

        private async Task LogExceptionToDatabase(HttpContext context, Exception exception)
        {
            try
            {
                string method = ExtractCallerMethod(context);
                
                string userName = await ExtractUserNameFromRequest(context);
                
                // Build connection string from config
                string? connectionString = Global.BuildSecurityDBConnectionString(
                    _configuration["ConnectionStrings:SecurityDB"])
                    ?? _configuration["ConnectionStrings:DefaultConnection"];

                // The DefaultConnection fallback applies only when the builder returns null; an
                // empty string skips database logging instead.
                if (string.IsNullOrEmpty(connectionString))
                {
                    return;
                }

                // Log to database using Logger class
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    
                    // This constructor takes GlobalLogLevel as the threshold, so the Error entry
                    // is dropped only when that value is below 1.
                    Logger logger = new Logger(connection);
                    // LogMessageAsync catches its own database errors, so the catch below sees
                    // failures such as opening the connection or building the connection string.
                    await logger.LogMessageAsync(
                        Source: "GlobalExceptionHandler",
                        Method: method,
                        Message: exception.Message + (_environment.IsDevelopment() ? $" | StackTrace: {exception.StackTrace}" : ""),
                        Severity: (int)Logger.LogLevel.Error,
                        UserName: userName
                    );
                }
            }
            catch (Exception logEx)
            {
                _logger.LogError(logEx, "Failed to log exception to database");
            }
        }

        private string ExtractCallerMethod(HttpContext context)
        {
            try
            {
                // Controller and action route values give, for example, "Orders.Create"; if either
                // is missing the request path is used, and "Unknown" if that is null too.
                var routeData = context.GetRouteData();
                if (routeData != null)
                {
                    var controller = routeData.Values["controller"]?.ToString();
                    var action = routeData.Values["action"]?.ToString();
                    
                    if (!string.IsNullOrEmpty(controller) && !string.IsNullOrEmpty(action))
                    {
                        return $"{controller}.{action}";
                    }
                }
                
                return context.Request.Path.Value ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        private async Task<string> ExtractUserNameFromRequest(HttpContext context)
        {
            try
            {
                // Check if it's a POST or PUT request with JSON content
                if ((context.Request.Method == "POST" || context.Request.Method == "PUT") &&
                    (context.Request.ContentType?.Contains("application/json") ?? false))
                {
                    context.Request.Body.Position = 0;
                    // leaveOpen true keeps Body usable after the reader is disposed, and Position
                    // is reset afterwards for any later reader.
                    using var reader = new StreamReader(context.Request.Body, System.Text.Encoding.UTF8, false, 1024, true);
                    var rawRequestBody = await reader.ReadToEndAsync();
                    context.Request.Body.Position = 0; // Reset position for downstream
                    
                    if (!string.IsNullOrEmpty(rawRequestBody))
                    {
                        // Try to parse JSON and extract UserName
                        var jsonDocument = JsonDocument.Parse(rawRequestBody);
                        
                        // Check if there's a UserName property at root level
                        if (jsonDocument.RootElement.TryGetProperty("UserName", out var userNameElement))
                        {
                            return userNameElement.GetString() ?? "Unknown";
                        }
                        
                        // Check if there's a camel-cased userName property at root level
                        if (jsonDocument.RootElement.TryGetProperty("userName", out var camelCaseUserNameElement))
                        {
                            return camelCaseUserNameElement.GetString() ?? "Unknown";
                        }
                    }
                }
                
                // Check if user is authenticated
                if (context.User?.Identity?.IsAuthenticated ?? false)
                {
                    return context.User.Identity.Name ?? "Unknown";
                }
                
                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// The body is camel-cased; detail and stackTrace are still written as null outside
        /// Development because these options do not ignore null values.
        /// </summary>
        private async Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;

            var response = JsonSerializer.Serialize(new
            {
                statusCode = "500",
                message = "An error occurred processing your request. Please try again later.",
                detail = _environment.IsDevelopment() ? exception.Message : null,
                stackTrace = _environment.IsDevelopment() ? exception.StackTrace : null,
                path = context.Request.Path.Value
            }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = _environment.IsDevelopment()
            });

            await context.Response.WriteAsync(response);
        }
    }
}
