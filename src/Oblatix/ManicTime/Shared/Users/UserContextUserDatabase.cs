namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user of a scope.
/// </summary>
public class UserContextUserDatabase(IUserDatabase userDatabase, int userId)
{
    /// <summary>
    /// How the user signs in: its user type.
    /// </summary>
    public async Task<string[]> GetSourcesAsync(CancellationToken cancellationToken)
    {
        return (await userDatabase.GetOrNullAsync(userId, cancellationToken)) is { } user ? [user.UserType] : [];
    }

    public Task<ServerUser> EditAsync(ServerUser user, UserEditCommand command, CancellationToken cancellationToken)
    {
        return userDatabase.SaveAsync(user.Apply(command, string.Empty), cancellationToken);
    }
}
