using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The log of what was done to users (table UserLogService).
/// </summary>
public class UserLogService(DbWorker db)
{
    public Task AddLogAsync(string message, int userId, int? authorId = null, CancellationToken cancellationToken = default)
    {
        return db.NonQueryAsync("INSERT INTO UserLogService (UserId, AuthorId, Message, Time) VALUES (@userId, @authorId, @message, @time)",
            new { userId, authorId, message, time = DateTime.UtcNow }, cancellationToken);
    }
}
