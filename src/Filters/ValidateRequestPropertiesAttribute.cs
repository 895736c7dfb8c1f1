/*
 * Turns model-state errors into a 400 response listing each failing key with its messages, but
 * only for actions with a BaseRequest argument; other actions proceed even when ModelState is
 * invalid.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using wsShared.Models;

namespace wsShared.Filters
{
    public class ValidateRequestPropertiesAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Check if a BaseRequest argument is present
            var baseRequestArgument = context.ActionArguments.Values.FirstOrDefault(v => v is BaseRequest);

            if (baseRequestArgument is null)
            {
                base.OnActionExecuting(context);
                return;
            }

            // If there are validation errors, return a bad request with messages
            if (!context.ModelState.IsValid)
            {
                // Only keys with at least one error are kept, each paired with all of its error
                // messages, so a request missing two required fields yields two entries.
                var errors = context.ModelState
                    .Where(x => x.Value.Errors.Count > 0)
                    .Select(x => new
                    {
                        Property = x.Key,
                        Errors = x.Value.Errors.Select(e => e.ErrorMessage).ToArray()
                    })
                .ToList();

                // statusCode is a string inside the body, while the HTTP status itself comes from
                // BadRequestObjectResult.
                var responseObj = new
                {
                    statusCode = "400",
                    message = "Request validation failed",
                    validationErrors = errors
                };
                context.Result = new BadRequestObjectResult(responseObj);
                return;
            }

            base.OnActionExecuting(context);
        }
    }
}
