/*
 * Loads the request's signed-in user from the user database, by the id in its NameIdentifier
 * claim, once per accessor instance and only on first access.
 */
using System.Security.Claims;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserAccessor
{
    /// <summary>
    /// The request's signed-in user.
    /// </summary>
    ServerUser User { get; }
}

public class HttpUserAccessor : IUserAccessor
{
    private readonly Lazy<ServerUser> _user;

    public HttpUserAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase)
    {
        _user = new(() =>
        {
            // int.Parse throws when the claim is missing or not a number.
            var userId = int.Parse(httpContextAccessor.HttpContext!.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            // Blocks on the async lookup; Single throws when no user, or more than one, matches
            // the id.
            return userDatabase.GetUsersAsync(CancellationToken.None, userId).GetAwaiter().GetResult().Single();
        });
    }

    public ServerUser User => _user.Value;
}
