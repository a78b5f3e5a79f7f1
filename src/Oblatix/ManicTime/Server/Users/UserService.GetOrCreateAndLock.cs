/*
 * Resolves server user records from user sources, looking each one up by user type and key. A
 * missing user is created, and an existing one gets its stored username refreshed. A lock secret
 * can also be recorded on a user that already exists. Get-or-create runs under a per-identity
 * async lock so that the lookup and save happen as one step, and the batch method calls it once
 * per source.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.GetOrCreateUserAsync");
        // The lock key is the formatted type and key, so only calls for the same identity wait on
        // each other, and two concurrent calls cannot both find no user and insert it twice.
        using var userLock =
            await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

        // SingleOrDefault throws when more than one record matches, so type and key must identify
        // at most one user.
        var user = (await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                    cancellationToken)
                .ConfigureAwait(false))
            .SingleOrDefault();

        if (user is null)
        {
            // If we get here, the user doesn't exist in the database.
            // Users of the ManicTime type are not created here.

            if (userSource.GetType() == typeof(ManicTimeUser)) throw new UserNotFoundException();

            // Get user details
            using var createUserTask = Profiler.Task("CreateUser");
            // The details lookup is given ten seconds; a null result leaves the display name
            // empty.
            var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

            user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails?.Name ?? "");

            // When the license limit is reached, the new user is still saved, but in archived
            // form.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                user = user.Archive();
            
            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

            // The false flag marks a newly created user; both existing-user paths return true.
            return new GetOrCreateUserResult(user, false);
        }
        else
        {
            // The user record already exists in the database.
            // It might be that the username needs to be updated (in case it changed in Active Directory or similar).
            if (user.Username == (userSource.Username ?? ""))
                return new GetOrCreateUserResult(user, true);

            // Only the username is replaced; the stored name and key are kept.
            user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey),
                cancellationToken).ConfigureAwait(false);

            return new GetOrCreateUserResult(user, true);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var users = new List<ServerUser>();

        using var enumerator = userSources.GetEnumerator();
        // Sources are handled one at a time in input order. If one call throws, the loop stops and
        // the users collected so far are not returned.
        while (enumerator.MoveNext())
        {
            var userSource = enumerator.Current;
            var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            users.Add(result.ServerUser);
        }

        return users.ToArray();
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.LockUserAsync");

        // The cast throws for any source that is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");

        // Find user
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken
        ).ConfigureAwait(false);

        var existingUser = users.SingleOrDefault();

        // Unlike get-or-create, this returns null instead of creating the user.
        if (existingUser is null) return null;

        // Lock and save
        var lockedUser = existingUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
        // Lock receives the encrypted form of the secret, not the raw value.
        var savedUser = await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }
}
