using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    /// <summary>
    /// Gets all operations that user is allowed for specified <paramref name="user"/>
    /// </summary>
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var userOperations = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        // Single() throws unless the batch call returns exactly one entry, so it must return one
        // entry for the one user passed.
        return userOperations.Single().Value;
    }
}
