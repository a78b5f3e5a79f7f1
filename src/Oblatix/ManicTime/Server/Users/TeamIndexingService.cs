using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Team memberships as the teams' member lists hold them (table TeamMembers).
/// </summary>
public class TeamIndexingService(DbWorker db)
{
    public Task RemoveMemberFromTeamsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM TeamMembers WHERE UserId = @userId", new { userId }, cancellationToken);
}
