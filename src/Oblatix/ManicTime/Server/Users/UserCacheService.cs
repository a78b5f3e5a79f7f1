using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users from ActiveUsers kept in memory; ReloadUserAsync reads one anew after its row changed.
/// A user saved or deleted through the user store is read anew on its next request.
/// </summary>
public class UserCacheService
{
    private readonly IUserDatabase userDatabase;
    private readonly ConcurrentDictionary<int, ServerUser> _users = new();

    public UserCacheService(IUserDatabase userDatabase)
    {
        this.userDatabase = userDatabase;
        userDatabase.UserChanged += userId => _users.TryRemove(userId, out _);
    }

    public async Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken)
    {
        return _users.TryGetValue(userId, out var user) ? user : await LoadAsync(userId, cancellationToken);
    }

    public async Task<int?> GetUserPrimaryTeamIdAsync(int userId, CancellationToken cancellationToken)
    {
        return (await GetUserAsync(userId, cancellationToken))?.PrimaryTeamId;
    }

    public async Task<ServerUser> ReloadUserAsync(int userId, CancellationToken cancellationToken)
    {
        return await LoadAsync(userId, cancellationToken) ?? throw new InvalidOperationException($"User {userId} not found.");
    }

    private async Task<ServerUser?> LoadAsync(int userId, CancellationToken cancellationToken)
    {
        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, cancellationToken)).SingleOrDefault();
        if (user == null)
            _users.TryRemove(userId, out _);
        else
            _users[userId] = user;
        return user;
    }
}
