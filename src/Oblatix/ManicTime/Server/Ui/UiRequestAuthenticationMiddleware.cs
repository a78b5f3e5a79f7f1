/*
 * Runs for every request. When routing matched the UiRequests controller's Post action with a
 * requestName, it authenticates the request with the default authorization policy, but only if the
 * named request type has UiRequestAttribute with an access other than None. The outcome is not
 * checked here, and the next middleware is always invoked. Route values come from routing, so if
 * this runs before routing has matched, nothing is authenticated.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RouteData = Microsoft.AspNetCore.Routing.RouteData;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var uiRequestName = GetUiRequestName(context.GetRouteData());

        if (uiRequestName != null)
        {
            await AuthenticateUiRequestAsync(context, uiRequestName);
        }

        await _next(context);
    }

    /// <summary>
    /// Returns not null if request is UIRequest
    /// </summary>
    private static string? GetUiRequestName(RouteData routeData)
    {
        // Pattern matching needs both values to be exactly these strings, case included; for
        // example controller "UiRequests", action "Post" and requestName "X" give "X", while
        // "uirequests" gives null.
        if (routeData.Values["controller"] is "UiRequests" && routeData.Values["action"] is "Post")
        {
            var requestName = routeData.Values["requestName"] as string;

            if (requestName != null)
            {
                return requestName;
            }
        }

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();


        var requestType = requestTypeCache.GetType(requestName);
        // An unknown name yields a null type and no attribute, so no authentication happens;
        // inherit is false, so an attribute declared only on a base class is ignored.
        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

        if (uiRequestAttribute != null && uiRequestAttribute.Access != UiRequestAccess.None)
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            // The default policy is used for every UI request, whatever access level the attribute
            // gives.
            var policy = await policyProvider.GetDefaultPolicyAsync();

            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();

            // Bearer tokens are scoped role based but may contain user and environment claims (or other claims based on configuration)

            await policyEvaluator.AuthenticateAsync(policy, context);
        }
    }
}
