using Dapper;
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy and leaves this record unchanged. Removing a user who is not a member keeps
    /// the same members.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(member => member.UserId != userId).ToArray() };
}

public record TeamMember(int UserId, bool IsManager);

/// <summary>
/// Teams (table TeamDatabase) and their members (table TeamMembers).
/// </summary>
public class TeamDatabase
{
    private readonly DbWorker _db;

    public TeamDatabase(DbWorker db)
    {
        _db = db;
    }

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        // Members are read first and grouped by team, so each team below gets its members without
        // another query.
        var members = (await _db.ValueColumnAsync<(long TeamId, long UserId, bool IsManager)>("SELECT TeamId, UserId, IsManager FROM TeamMembers", null, cancellationToken))
            .ToLookup(member => (int)member.TeamId, member => new TeamMember((int)member.UserId, member.IsManager));
        return (await _db.ValueColumnAsync<(long Id, string Name)>("SELECT Id, Name FROM TeamDatabase ORDER BY Id", null, cancellationToken))
            .Select(team => new Team((int)team.Id, team.Name, members[(int)team.Id].ToArray())).ToArray();
    }

    /// <summary>
    /// Drops the memberships of users whose ids are not in <paramref name="userIds"/>.
    /// </summary>
    public Task RemoveAllDeletedUsersAsync(IEnumerable<int> userIds, CancellationToken cancellationToken)
    {
        // userIds is expanded into one parameter per id. Only memberships whose UserId is absent
        // from it are removed.
        return _db.NonQueryAsync("DELETE FROM TeamMembers WHERE UserId NOT IN @userIds", new { userIds }, cancellationToken);
    }

    /// <summary>
    /// Replaces the stored team with its members; returns the stored team.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // The update, the member deletion and the inserts share one transaction. If any step
        // throws, disposing without a commit rolls back, and the old name and members stay.
        await using var connection = await _db.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var id = team.Id;
        // Old memberships are deleted before the new ones go in, so the stored members end up
        // exactly equal to team.Members.
        await connection.ExecuteAsync("UPDATE TeamDatabase SET Name = @Name WHERE Id = @id; DELETE FROM TeamMembers WHERE TeamId = @id", new { team.Name, id }, transaction);
        foreach (var member in team.Members)
            await connection.ExecuteAsync("INSERT INTO TeamMembers (TeamId, UserId, IsManager) VALUES (@id, @UserId, @IsManager)", new { id, member.UserId, member.IsManager }, transaction);
        await transaction.CommitAsync(cancellationToken);
        return team with { Id = id };
    }
}
