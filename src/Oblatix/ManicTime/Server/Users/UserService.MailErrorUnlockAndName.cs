/*
 * Three UserService operations that each load or receive a user, check it, build a changed copy
 * through the user's own methods and save that copy through _userDatabase. SetMailErrorAsync
 * records a mail error on a still-locked ManicTime user. UnlockUserAsync matches a supplied lock
 * secret against the stored encrypted one and stores new credentials.
 * UpdateNameFromActiveDirectory refreshes name fields from a Windows account. Each call runs
 * inside a profiler scope.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");
            // SingleOrDefault throws if more than one user matches the id.
            var user = (await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false))
                .SingleOrDefault();

            if (user == null)
                throw new ArgumentException($"User with id {userId} could not be found.");

            if (user.UserType != "ManicTime")
                throw new InvalidOperationException("Invalid user type");

            // Only a user that still has a lock secret, meaning it is not yet unlocked, accepts a
            // mail error.
            if (string.IsNullOrEmpty(user.LockSecret))
                throw new InvalidOperationException("Invalid user active status.");

            // The changed user is reassigned and persists only because it is saved next.
            user = user.SetMailError(mailError);
            
            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");
            // The cast throws InvalidCastException for any other IUserSource type.
            var manicTimeUser = (ManicTimeUser)user;
            if (!string.IsNullOrEmpty(manicTimeUser.LockSecret)
                && !string.IsNullOrEmpty(manicTimeUser.Password)
                && !string.IsNullOrEmpty(manicTimeUser.Token)
                && !string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                // The lookup ignores cancellation because it is given CancellationToken.None, so
                // only the save can be cancelled.
                var serverUser = (await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                        CancellationToken.None)
                    .ConfigureAwait(false))
                    .SingleOrDefault();

                // Returns null for an unknown user, a user without a stored lock secret, or a
                // wrong secret. The stored secret is decrypted before comparing it with the plain
                // supplied value.
                if (serverUser?.LockSecret == null || TripleDesCipher.Decrypt(serverUser.LockSecret) != manicTimeUser.LockSecret)
                    return null;

                // The password is hashed one way, while the token and cookie secret are encrypted
                // reversibly.
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                var unlockedUser = serverUser.Unlock(passwordHash, token, cookieSecret);

                var result = await _userDatabase.SaveAsync(unlockedUser, cancellationToken)
                    .ConfigureAwait(false);

                return result;
            }

            // Reached when any of the four fields is null or empty.
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        
        public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // Under any other authentication type no account is looked up, and the method saves
            // nothing.
            var windowsUser = authenticationType == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;
            
            if (windowsUser != null)
            {
                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                var displayName = userDetails?.Name;
                // Here && binds tighter than ||. For example, a new display name of null with an
                // unchanged username skips the save, while a changed username alone triggers it.
                if (displayName != null && user.DisplayName != displayName
                    || user.Username != windowsUser.Username)
                {
                    // Keeps the current display name when the details carried none.
                    var updatedUser = user.Update(windowsUser.Username, displayName ?? user.DisplayName, user.UserKey);
                    
                    await _userDatabase.SaveAsync(updatedUser, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
