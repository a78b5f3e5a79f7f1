/*
 * Loads assignment rows into a list, lets callers mark rows for removal, and deletes the marked
 * rows by id on commit. Without a user context every row is read; with one, only rows whose UserId
 * equals that user's id are read.
 */
using Dapper;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public record Assignment(int Id, int UserId, string? Name);

/// <summary>
/// Opens updaters of the users' assignments (table Assignments); inside a tenant scope, of that tenant's assignments only.
/// </summary>
public class AssignmentUpdaterFactory(DbWorker db)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        // With no current context, tenantId is null and the IS NULL test matches every row.
        var tenantId = UserContext.Current?.User.Id;
        var rows = await db.ValueColumnAsync<(long Id, long UserId, string? Name)>("SELECT Id, UserId, Name FROM Assignments WHERE @tenantId IS NULL OR UserId = @tenantId", new { tenantId }, cancellationToken);
        // The ids come back as long and are cast to int.
        return new AssignmentUpdater(db, rows.Select(row => new Assignment((int)row.Id, (int)row.UserId, row.Name)).ToList());
    }
}

/// <summary>
/// Removals from the assignments, written by CommitAsync.
/// </summary>
public class AssignmentUpdater(DbWorker db, List<Assignment> assignments) : IDisposable
{
    private readonly List<int> _deleted = new();

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        // The ids are taken before RemoveAll so that the predicate still sees the rows. A row
        // removed earlier is gone from the list, so it is queued only once.
        _deleted.AddRange(assignments.Where(predicate).Select(assignment => assignment.Id));
        assignments.RemoveAll(assignment => predicate(assignment));
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await db.NonQueryAsync("DELETE FROM Assignments WHERE Id IN @ids", new { ids = _deleted }, cancellationToken);
        _deleted.Clear();
    }

    public void Dispose()
    {
    }
}
