/*
 * Stores pairs of role name and user id and answers a user's role names, each call running one
 * command on its own connection.
 */
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Memberships of users in server roles.
/// </summary>
public class ServerRoleDatabase
{
    /// <summary>
    /// The role that grants every operation and super-moderator rights.
    /// </summary>
    public const string Administrators = "Administrators";

    private readonly DbWorker _db;

    public ServerRoleDatabase(DbWorker db)
    {
        _db = db;
    }

    public async Task<string[]> GetRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return (await _db.ValueColumnAsync<string>("SELECT RoleName FROM ServerRoleDatabase WHERE UserId = @userId", new { userId }, cancellationToken)).ToArray();
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return _db.NonQueryAsync("DELETE FROM ServerRoleDatabase WHERE UserId = @userId", new { userId }, cancellationToken);
    }

    /// <summary>
    /// Drops the memberships of users whose ids are not in <paramref name="userIds"/>.
    /// </summary>
    public Task RemoveAllDeletedUsersFromHashAsync(IEnumerable<int> userIds, CancellationToken cancellationToken)
    {
        // Dapper expands userIds into a list of parameters; an empty list deletes every
        // membership.
        return _db.NonQueryAsync("DELETE FROM ServerRoleDatabase WHERE UserId NOT IN @userIds", new { userIds }, cancellationToken);
    }

    public Task AddUserToServerRoleAsync(string roleName, int userId, CancellationToken cancellationToken)
    {
        // INSERT OR IGNORE turns a repeated add into a no-op where a unique constraint covers role
        // and user.
        return _db.NonQueryAsync("INSERT OR IGNORE INTO ServerRoleDatabase (RoleName, UserId) VALUES (@roleName, @userId)", new { roleName, userId }, cancellationToken);
    }
}
