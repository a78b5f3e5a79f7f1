using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The operations a manager is granted on a user (table UserRestrictions).
/// </summary>
public class UserRestrictions(DbWorker db)
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsPerUserAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        var rows = await db.ValueColumnAsync<(long UserId, string Operation)>("SELECT UserId, Operation FROM UserRestrictions WHERE ManagerId = @currentUserId AND UserId IN @userIds",
            new { currentUserId, userIds = users.Select(user => user.Id).ToArray() }, cancellationToken);
        return rows.GroupBy(row => (int)row.UserId)
            .ToDictionary(group => group.Key, group => (IReadOnlySet<ServerUserOperation>)group.Select(row => Enum.Parse<ServerUserOperation>(row.Operation)).ToHashSet());
    }

    /// <summary>
    /// Removes what was granted on the user and, with <paramref name="asManager"/>, what was granted to it.
    /// </summary>
    public Task RemoveUserRestrictionsAsync(int userId, bool asManager, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM UserRestrictions WHERE UserId = @userId OR (@asManager AND ManagerId = @userId)", new { userId, asManager }, cancellationToken);
}
