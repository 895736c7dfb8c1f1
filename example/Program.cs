/*
 * Hosts the example controllers with wsShared auth, inside the global exception middleware.
 */
using wsShared.Extensions;
using wsShared.Middleware;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddGeoTrackAuth();

var app = builder.Build();
app.UseMiddleware<GlobalExceptionHandlerMiddleware>();
app.MapControllers();
app.Run();
