using System.Security.Claims;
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
