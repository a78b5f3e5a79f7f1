using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users' project assignments (table ProjectsService) and which projects they viewed (ProjectViewHistory).
/// </summary>
public class ProjectsService(DbWorker db)
{
    public Task UnassignUserFromAllProjectsAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM ProjectsService WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteUserViewHistoryAsync(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM ProjectViewHistory WHERE UserId = @userId", new { userId }, cancellationToken);
}
