/*
 * Turns an UnauthorizedAccessException that escapes an MVC action into a 403 response.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Answers a failed AssertAuthorized with 403.
/// </summary>
public class AuthorizationExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Only this exception type gets a result; any other passes on unhandled.
        if (context.Exception is UnauthorizedAccessException)
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
