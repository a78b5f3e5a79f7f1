/*
 * Looks up stored users by type and key, works out which operations the current user may perform
 * on each of a set of users, and records a password-reset request. GetAsync and
 * ForgetPasswordAsync share the same database query and take its single match. ForgetPasswordAsync
 * then encrypts the reset secret, applies it to that user and saves the result.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using IDisposable? _ = Profiler.Task("UserService.GetAsync");

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault gives null when no user matches and throws if more than one does.
        return users.SingleOrDefault();
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>?> GetUsersAllowedOperationsWithCurrentUserAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // Read once per call, so every user in the batch is judged against the same authentication
        // type and license state.
        bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, snapshot => usersOperationBuilder.GetAllowedOperationsWithCurrentUser(snapshot));
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using IDisposable? _ = Profiler.Task("UserService.ForgetPasswordAsync");

        // Both the secret and the date must be present, so the date's Value below cannot fail.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate is null)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        var existingUser = users.SingleOrDefault();

        // A missing user, or one with a non-empty LockSecret, yields null and nothing is saved.
        if (existingUser == null || !string.IsNullOrEmpty(existingUser.LockSecret))
            return null;

        // Only the encrypted form of the reset secret is handed to the user record.
        var result = existingUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }
}
