using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users' project assignments (table ProjectsService) and which projects they viewed (ProjectViewHistory).
/// </summary>
public class ProjectsService(DbWorker db)
{
    public Task UnassignUserFromAllProjectsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM ProjectsService WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteUserViewHistoryAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM ProjectViewHistory WHERE UserId = @userId", new { userId }, cancellationToken);
}

/// <summary>
/// Users' tag assignments (table TagsService).
/// </summary>
public class TagsService(DbWorker db)
{
    public Task UnassignUserFromAllTagsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM TagsService WHERE UserId = @userId", new { userId }, cancellationToken);
}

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

/// <summary>
/// Team memberships as the teams' member lists hold them (table TeamMembers).
/// </summary>
public class TeamIndexingService(DbWorker db)
{
    public Task RemoveMemberFromTeamsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM TeamMembers WHERE UserId = @userId", new { userId }, cancellationToken);
}

/// <summary>
/// Display names of Windows accounts from the account directory.
/// </summary>
public class AdInfoService(IWindowsUserFinder windowsUserFinder)
{
    public string? GetDisplayName(string? username)
    {
        var windowsUser = username == null ? null : windowsUserFinder.Find(username);
        return windowsUser?.GetUserDetailsAsync(TimeSpan.FromSeconds(30), CancellationToken.None).GetAwaiter().GetResult()?.Name;
    }
}
