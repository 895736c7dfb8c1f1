/*
 * Answers POST api/facility/database by opening the security database, asking it for the posted
 * facility's database settings and recording the request in the user access history. It replies
 * with that facility's database name, or 404 when the lookup finds nothing. The connection string
 * comes from ConnectionStrings:SecurityDB through Global.BuildSecurityDBConnectionString. The
 * tests show that this call prefers the GEOTRACK_SECURITY_DB_* environment variables when all of
 * them are set.
 */
using Microsoft.AspNetCore.Mvc;
using wsShared.Filters;
using wsShared.Models;

namespace wsShared.Example.Controllers;

/// <summary>
/// A service built on wsShared: the global auth filter has checked the G-Security-Token header,
/// and [ValidateRequestProperties] answers 400 for an invalid BaseRequest.
/// </summary>
[Route("api/facility")]
[ValidateRequestProperties]
public class FacilityController : ControllerBase
{
    private readonly IConfiguration _configuration;

    public FacilityController(IConfiguration configuration) => _configuration = configuration;

    [HttpPost("database")]
    public ActionResult<ApiResponse<OperationResult>> Database([FromBody] BaseRequest request)
    {
        var db = new Global.GEODatabase(Global.BuildSecurityDBConnectionString(_configuration["ConnectionStrings:SecurityDB"]));
        db.Open();
        Global.FacilityDatabase? facility;
        try
        {
            var layer = new Global.GEOApplicationLayer(db);
            facility = layer.GetFacilityDBConfiguration(request.FacIdentifier, request.UserName);
            // A history row is written whether or not the facility was found; only its description
            // differs. The time is local time stored as text.
            layer.InsertUserAccesHistory(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "api/facility/database",
                facility != null ? "facility database read" : "unknown facility", request.fromClient,
                request.UserName, request.FacIdentifier, request.SessionId);
        }
        finally
        {
            // Runs even when the lookup or the history insert throws. The exception still
            // propagates, and the tests show the exception middleware turning it into a 500.
            db.Close();
        }

        if (facility == null)
            return NotFound(ApiResponse<OperationResult>.ErrorResponse($"UNKNOWN FACILITY: {request.FacIdentifier}"));
        return ApiResponse<OperationResult>.SuccessResponse(
            new OperationResult { Message = $"Facility {request.FacIdentifier} uses database {facility._DBNAME}" }, "OK");
    }
}
