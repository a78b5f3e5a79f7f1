using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The leave users are allowed (table AllowedLeaveDatabase); one made for a user's scope acts on
/// that user.
/// </summary>
public class AllowedLeaveDatabase(DbWorker db, int? userId = null)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM AllowedLeaveDatabase WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteAllForUserAsync(CancellationToken cancellationToken) => DeleteAllForUserAsync(userId!.Value, cancellationToken);
}
