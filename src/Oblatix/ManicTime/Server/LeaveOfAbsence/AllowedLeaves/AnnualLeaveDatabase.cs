/*
 * Reads and deletes annual-leave rows, each tagged with a Kind; the per-user deletions act on the
 * userId given at construction and throw InvalidOperationException when it is null.
 */
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Kind holds values such as Summary or Setup.
/// </summary>
public record AnnualLeave(int Id, int UserId, string Kind);

/// <summary>
/// Users' annual leave (table AnnualLeaveDatabase): allowances, and per user a summary and a setup.
/// One made for a user's scope acts on that user.
/// </summary>
public class AnnualLeaveDatabase(DbWorker db, int? userId = null)
{
    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        // SQLite hands integers back as 64-bit values, so the tuple reads long and the next line
        // narrows Id and UserId to int.
        var rows = await db.ValueColumnAsync<(long Id, long UserId, string Kind)>("SELECT Id, UserId, Kind FROM AnnualLeaveDatabase", null, cancellationToken);
        return rows.Select(row => new AnnualLeave((int)row.Id, (int)row.UserId, row.Kind)).ToArray();
    }

    /// <summary>
    /// Deletes one row by Id whatever its user; an unknown Id deletes nothing.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM AnnualLeaveDatabase WHERE Id = @id", new { id }, cancellationToken);

    public Task DeleteSummaryForUserAsync(CancellationToken cancellationToken) => DeleteKindForUserAsync("Summary", cancellationToken);

    public Task DeleteSetupForUserAsync(CancellationToken cancellationToken) => DeleteKindForUserAsync("Setup", cancellationToken);

    /// <summary>
    /// Removes every row of the given Kind for the user of this instance's scope.
    /// </summary>
    private Task DeleteKindForUserAsync(string kind, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM AnnualLeaveDatabase WHERE UserId = @userId AND Kind = @kind", new { userId = userId!.Value, kind }, cancellationToken);
}
