using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Users' leaves (table LeaveDatabase) and the notifications about them (LeaveNotifications).
/// </summary>
public class LeaveDatabase(DbWorker db)
{
    public Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveDatabase WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteNotificationsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveNotifications WHERE UserId = @userId", new { userId }, cancellationToken);
}

/// <summary>
/// Everything about a user's leaves.
/// </summary>
public class LeaveService(LeaveDatabase leaveDatabase, AllowedLeaves.AllowedLeaveDatabase allowedLeaveDatabase)
{
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        await leaveDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        await leaveDatabase.DeleteNotificationsAsync(userId, cancellationToken);
        await allowedLeaveDatabase.DeleteAllForUserAsync(userId, cancellationToken);
    }
}

/// <summary>
/// The kinds of leave each tenant defines (table LeaveTypeDatabase).
/// </summary>
public class LeaveTypeDatabase(DbWorker db)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveTypeDatabase WHERE TenantId = @tenantId", new { tenantId = UserContext.CurrentTenantId }, cancellationToken);
}
