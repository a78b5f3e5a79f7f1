using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The users in the ActiveUsers table.
/// </summary>
public class UserDatabase : IUserDatabase
{
    /// <summary>
    /// INSERT and UPDATE share this list. Each column name is also its parameter name, so the
    /// values object needs a member for every column. Id is not in the list.
    /// </summary>
    private const string Columns = "UserType, UserKey, Username, DisplayName, FirstName, LastName, Nickname, WindowsName, PasswordMd5Hash, Token, CookieSecret, " +
                                   "LockSecret, PasswordResetSecret, PasswordResetDate, AuthenticationError, PrimaryTeamId, Active, Archived, Deleted, Version";

    private readonly DbWorker _db;

    public event Action<int>? UserChanged;

    public UserDatabase(DbWorker db)
    {
        _db = db;
    }

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        // "1 = 1" lets each filter below be appended with AND.
        var sql = "SELECT * FROM ActiveUsers WHERE 1 = 1";
        if (query.UserType != null)
            sql += " AND UserType = @UserType AND UserKey = @UserKey";
        if (query.UserIds != null)
            sql += " AND Id IN @UserIds";
        if (!query.IncludeMarkedAsDeleted)
            sql += " AND Deleted = 0";
        // The query object is the parameter source, so its property names must match the
        // parameters.
        return _db.ObjectColumnAsync(sql + " ORDER BY Id", query, ServerUser.LoadServerUser, cancellationToken);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Password is bound under its column name, PasswordMd5Hash.
        var values = new
        {
            user.Id, user.UserType, user.UserKey, user.Username, user.DisplayName, user.FirstName, user.LastName, user.Nickname, user.WindowsName,
            PasswordMd5Hash = user.Password, user.Token, user.CookieSecret, user.LockSecret, user.PasswordResetSecret, user.PasswordResetDate,
            user.AuthenticationError, user.PrimaryTeamId, user.Active, user.Archived, user.Deleted, user.Version
        };
        var id = user.Id;
        if (id == 0)
        {
            // For example, "UserType, UserKey" becomes "@UserType, @UserKey".
            var parameters = "@" + Columns.Replace(", ", ", @");
            // last_insert_rowid gives the new row's Id on the same connection.
            id = await _db.ValueAsync<int>($"INSERT INTO ActiveUsers ({Columns}) VALUES ({parameters}); SELECT last_insert_rowid();", values, cancellationToken);
        }
        else
        {
            // For example, "UserType = @UserType, UserKey = @UserKey". Id is not in Columns, so it
            // is never overwritten.
            var assignments = string.Join(", ", Columns.Split(", ").Select(column => $"{column} = @{column}"));
            await _db.NonQueryAsync($"UPDATE ActiveUsers SET {assignments} WHERE Id = @Id", values, cancellationToken);
        }
        // Raised after the write and before the row is read back.
        UserChanged?.Invoke(id);
        // Deleted rows are included, so saving a user marked as deleted still returns it. Single
        // throws when no row has the Id.
        return (await GetAsync(UserDatabaseQuery.All.WithUserId(id) with { IncludeMarkedAsDeleted = true }, cancellationToken)).Single();
    }

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
    {
        return GetAsync(UserDatabaseQuery.All, cancellationToken);
    }

    public Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken) => GetAllUsersAsync(cancellationToken);

    public async Task<ServerUser?> GetOrNullAsync(int userId, CancellationToken cancellationToken)
    {
        return (await GetUsersAsync(cancellationToken, userId)).SingleOrDefault();
    }

    public async Task<int[]> GetAllIdsAsync(CancellationToken cancellationToken)
    {
        // No Deleted filter, so rows marked as deleted are included.
        return (await _db.ValueColumnAsync<int>("SELECT Id FROM ActiveUsers", null, cancellationToken)).ToArray();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The row is removed outright, not marked as deleted. Listeners are told afterwards.
        await _db.NonQueryAsync("DELETE FROM ActiveUsers WHERE Id = @userId", new { userId }, cancellationToken);
        UserChanged?.Invoke(userId);
    }
}
