using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user's categories (table CategoryDatabase); custom ones belong to that user alone.
/// </summary>
public class CategoryDatabase(DbWorker db, int userId)
{
    public Task DeleteCustomCategoriesForUserAsync(CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM CategoryDatabase WHERE UserId = @userId AND IsCustom = 1", new { userId }, cancellationToken);
}
