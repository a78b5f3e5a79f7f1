using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications shown to users (table NotificationService).
/// </summary>
public class NotificationService(DbWorker db)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM NotificationService WHERE UserId = @userId", new { userId }, cancellationToken);
}
