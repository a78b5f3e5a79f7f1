/*
 * Clears every tag assignment of one user with a single DELETE keyed on UserId; nothing is read or
 * cached here.
 */
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users' tag assignments (table TagsService).
/// </summary>
public class TagsService(DbWorker db)
{
    /// <summary>
    /// A user without rows simply matches nothing.
    /// </summary>
    public Task UnassignUserFromAllTagsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM TagsService WHERE UserId = @userId", new { userId }, cancellationToken);
}
