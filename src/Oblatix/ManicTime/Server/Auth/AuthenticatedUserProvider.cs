using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Auth;

/// <summary>
/// The request's signed-in user; ResetUser replaces it for the rest of the request.
/// </summary>
public class AuthenticatedUserProvider(IHttpContextAccessor httpContextAccessor)
{
    private ServerUser? _user;

    public int? GetIdOrDefault()
    {
        if (_user != null)
            return _user.Id;
        return int.TryParse(httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
    }

    public void ResetUser(ServerUser user) => _user = user;
}

public class AuthorizationService(IHttpContextAccessor httpContextAccessor)
{
    /// <summary>
    /// True when the request's user is a super moderator: a member of the server role Administrators.
    /// </summary>
    public bool IsSuperModeratorPolicyFulfilled() => httpContextAccessor.HttpContext?.User.IsInRole(ServerRoleDatabase.Administrators) == true;
}
