/*
 * Decides whether an operation on a user is allowed and creates users from a submitted source. The
 * allowed-operations check combines the configured authentication type, the acting user's id and
 * whether the user count is below the license limit. Creation validates the source, encrypts its
 * lock secret, archives the new user when the limit is reached, then saves it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var isUserCountBelowLicenseLimitAsync = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                
        var usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimitAsync));

        // Returns true only if the requested operation is among those computed for this user.
        return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.CreateUserAsync");

        // The cast throws if the source is not a ManicTimeUser.
        var user = (ManicTimeUser) manicTimeUser;

        // Invalid input fails here, before any encryption, license check or database work.
        if(string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
            throw new ArgumentException("CreateUser arguments are invalid or missing.");

        var lockSecret = TripleDesCipher.Encrypt(user.LockSecret);

        var serverUser = ServerUser.CreateNew(
            "ManicTime",
            user.UserKey,
            user.Username,
            user.DisplayName,
            lockSecret: lockSecret);

        var isUserCountBelowLicenseLimitAsync = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        // At the license limit the user is still saved, but archived rather than rejected.
        if(!isUserCountBelowLicenseLimitAsync)
        {
            serverUser = serverUser.Archive();
        }

        // The caller receives the object returned by the save, not the local instance.
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }
}
