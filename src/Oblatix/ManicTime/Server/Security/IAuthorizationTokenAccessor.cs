using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken? Token { get; }
}

/// <summary>
/// Builds the token from the request's user: members of the server role Administrators hold every
/// operation, others none.
/// </summary>
public class HttpAuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public AuthorizationToken? Token
    {
        get
        {
            var user = _httpContextAccessor.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated != true)
                return AuthorizationToken.NotSet;
            return user.IsInRole(ServerRoleDatabase.Administrators) ? new AuthorizationToken(Enum.GetValues<Operation>()) : AuthorizationToken.NotSet;
        }
    }
}
