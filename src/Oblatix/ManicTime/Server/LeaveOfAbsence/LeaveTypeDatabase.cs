using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// The kinds of leave each tenant defines (table LeaveTypeDatabase).
/// </summary>
public class LeaveTypeDatabase(DbWorker db)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM LeaveTypeDatabase WHERE TenantId = @tenantId", new { tenantId = UserContext.CurrentTenantId }, cancellationToken);
}
