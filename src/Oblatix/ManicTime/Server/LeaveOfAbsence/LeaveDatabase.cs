/*
 * Deletes a user's rows from two tables, leaves and leave notifications, each in its own command
 * and connection, with no transaction joining them.
 */
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Users' leaves (table LeaveDatabase) and the notifications about them (LeaveNotifications).
/// </summary>
public class LeaveDatabase(DbWorker db)
{
    /// <summary>
    /// Removes every leave of the user; no matching rows is not an error.
    /// </summary>
    public Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveDatabase WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteNotificationsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveNotifications WHERE UserId = @userId", new { userId }, cancellationToken);
}
