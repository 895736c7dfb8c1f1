/*
 * Rejects MVC actions unless the action or its controller carries [AllowAnonymous], or the request
 * has a G-Security-Token header and a BaseRequest argument whose FacIdentifier, UserName and token
 * pass ValidateAPISessionToken against the security database. Configuration and the shared
 * IMemoryCache are resolved from request services on each call, and a database connection is
 * opened per checked request and closed in a finally block. Setting context.Result stops the
 * action with a 401, while base.OnActionExecuting runs on the anonymous path and after a
 * successful check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using wsShared.Models;

namespace wsShared.Filters
{
    public class GeoTrackAuthFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Skip auth check for endpoints with [AllowAnonymous]
            if (IsAnonymousAllowed(context))
            {
                base.OnActionExecuting(context);
                return;
            }

            var sessionTokenHeader = context.HttpContext.Request.Headers["G-Security-Token"].FirstOrDefault();
            // Only the first argument of type BaseRequest is used; an action without one gets a
            // 401 before the header is even examined, so such endpoints need [AllowAnonymous].
            var body = context.ActionArguments.Values.OfType<BaseRequest>().FirstOrDefault();

            if (body == null)
            {
                context.Result = new UnauthorizedObjectResult("UNAUTHORIZED: Request context not found");
                return;
            }

            if (string.IsNullOrEmpty(sessionTokenHeader))
            {
                context.Result = new UnauthorizedObjectResult("UNAUTHORIZED: Missing G-Security-Token header");
                return;
            }

            var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            var cache = context.HttpContext.RequestServices.GetRequiredService<IMemoryCache>();

            APISecurity.GEODatabase geoDB = new APISecurity.GEODatabase(Global.BuildSecurityDBConnectionString(configuration["ConnectionStrings:SecurityDB"]), false);
            geoDB.Open();
            try
            {
                APISecurity.GEOApplicationLayer geoAL = new APISecurity.GEOApplicationLayer(geoDB);
                if (!geoAL.ValidateAPISessionToken(body.FacIdentifier, sessionTokenHeader, body.UserName, cache))
                {
                    // Returning inside the try still runs the finally block, so the connection
                    // closes before the 401 is sent; an exception from validation also closes it
                    // and then propagates.
                    context.Result = new UnauthorizedObjectResult("INVALID TOKEN");
                    return;
                }
            }
            finally
            {
                geoDB.Close();
            }

            base.OnActionExecuting(context);
        }

        private static bool IsAnonymousAllowed(ActionExecutingContext context)
        {
            // Check method-level attribute first
            if (context.ActionDescriptor is ControllerActionDescriptor descriptor)
            {
                // Attributes are read by reflection on the action method and then on the
                // controller type; with inherit true, base classes count too. A non-controller
                // descriptor returns false.
                var methodAttrs = descriptor.MethodInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true);
                if (methodAttrs.Length > 0)
                    return true;

                // Also check class-level attribute
                var controllerAttrs = descriptor.ControllerTypeInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true);
                if (controllerAttrs.Length > 0)
                    return true;
            }

            return false;
        }
    }
}
