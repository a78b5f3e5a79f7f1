/*
 * Two user maintenance operations. One finds usernames shared case-insensitively by several users,
 * keeps one user per name and renames the others with an "_old" suffix. The other checks a
 * password reset secret and then saves a new hashed password plus encrypted token and cookie
 * secret.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");

        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Users with a null Username are skipped, and only names held by two or more users are
        // kept, so "Ann" and "ann" form one group.
        var entries = allUsers.Where(x => x.Username != null).GroupBy(x => x.Username!, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.ToArray()).Where(x => x.Value.Length > 1);
        foreach (var (_, users) in entries)
        {
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(users[0].Username!) : null;
            // Under Windows authentication, the kept user is the one whose FullName matches the
            // found Windows user. Otherwise, or when no user matches, the first user in the group
            // is kept.
            var activeUser = windowsUser != null ? users.SingleOrDefault(x => x.FullName == windowsUser) ?? users[0] : users[0];

            var counter = 0;
            foreach (var user in users.Where(x => x != activeUser))
            {
                // The counter starts at zero for each group, so three "ann" users become "ann",
                // "ann_old" and "ann_old1".
                var username = user.Username + "_old" + (counter == 0 ? "" : counter);
                await _userDatabase.SaveAsync(user.Update(username, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {username}.");

                counter = counter + 1;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");

        // All four values must be non-empty before any database read.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        var user = users.SingleOrDefault();
        // Returns null when no user matches, no reset secret is stored, or the decrypted stored
        // secret differs from the supplied one.
        if (user?.PasswordResetSecret == null || !SecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
        {
            return null;
        }

        // The password is stored only as a hash, and the token and cookie secret are stored
        // encrypted.
        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var result = user.ResetPassword(hashedPassword, token, cookieSecret);
        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private static bool SecretsEqual(string? expected, string actual)
    {
        if (expected == null)
        {
            return false;
        }

        // Compares UTF-8 bytes in fixed time, so the time taken does not depend on how many
        // leading bytes match.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }
}
