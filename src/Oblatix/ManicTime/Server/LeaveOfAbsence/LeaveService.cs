/*
 * Removes a user's leave data across three tables.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Everything about a user's leaves.
/// </summary>
public class LeaveService(LeaveDatabase leaveDatabase, AllowedLeaves.AllowedLeaveDatabase allowedLeaveDatabase)
{
    /// <summary>
    /// The three deletes run one after another; a failure midway leaves the later tables untouched.
    /// </summary>
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        await leaveDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await leaveDatabase.DeleteNotificationsAsync(userId, cancellationToken);
        await allowedLeaveDatabase.DeleteAllForUserAsync(userId, cancellationToken);
    }
}
