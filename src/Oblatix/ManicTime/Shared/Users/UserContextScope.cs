using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The databases of one user.
/// </summary>
public class UserContextScope(DbWorker db, IUserDatabase userDatabase, int userId) : IAsyncDisposable
{
    /// <summary>
    /// Each database is built once, with the scope, and bound to this userId.
    /// </summary>
    public UserContextUserDatabase UserDatabase { get; } = new(userDatabase, userId);
    public UserRowsDatabase ProductivityAssignmentDatabase { get; } = new(db, "DELETE FROM ProductivityAssignmentDatabase WHERE UserId = @userId", userId);
    public CategoryDatabase CategoryDatabase { get; } = new(db, userId);
    /// <summary>
    /// LeaveDatabase is the only one created without the userId.
    /// </summary>
    public LeaveDatabase LeaveDatabase { get; } = new(db);
    public AllowedLeaveDatabase AllowedLeaveDatabase { get; } = new(db, userId);
    public AnnualLeaveDatabase AnnualLeaveDatabase { get; } = new(db, userId);
    public UserRowsDatabase ActiveSessionDatabase { get; } = new(db, "DELETE FROM ActiveSessionDatabase WHERE UserId = @userId", userId);
    public UserRowsDatabase TimelineDatabase { get; } = new(db, "DELETE FROM TimelineGroups WHERE UserId = @userId", userId);

    /// <summary>
    /// Disposing the scope does nothing to its databases.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
