using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    /// <summary>
    /// Applies each command (with its value) to the user and saves it.
    /// </summary>
    Task<ServerUser> EditUserAsync(ServerUser user, IReadOnlyDictionary<UserEditCommand, string> commands, CancellationToken cancellationToken);

    /// <summary>
    /// The operations the current user may do on each of the users, by user id.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}
