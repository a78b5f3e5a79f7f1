using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Auth;

public class AuthorizationService(IHttpContextAccessor httpContextAccessor)
{
    /// <summary>
    /// True when the request's user is a super moderator: a member of the server role Administrators.
    /// </summary>
    public bool IsSuperModeratorPolicyFulfilled() => httpContextAccessor.HttpContext?.User.IsInRole(ServerRoleDatabase.Administrators) == true;
}
