/*
 * Refreshes names from the directory for a set of users, one user after another, inside a single
 * profiler scope.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
        foreach (var user in users)
        {
            // Each update is awaited before the next starts, so an exception stops the remaining
            // users.
            await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
