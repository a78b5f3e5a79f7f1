using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// One store's rows of a user, deleted by one parameterised statement.
/// </summary>
public class UserRowsDatabase(DbWorker db, string deleteSql, int userId)
{
    public Task DeleteAllForUserAsync(CancellationToken cancellationToken) => db.NonQueryAsync(deleteSql, new { userId }, cancellationToken);
}
