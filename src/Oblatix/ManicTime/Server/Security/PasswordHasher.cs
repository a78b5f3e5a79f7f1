using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes passwords with ASP.NET Core Identity's hasher; the hash store (table PasswordHasher)
/// keeps hashes by user.
/// </summary>
public class PasswordHasher(DbWorker db)
{
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<object> _hasher = new();
    private readonly object _user = new();

    /// <summary>
    /// Drops the stored hashes of users whose ids are not in <paramref name="userIds"/>.
    /// </summary>
    public Task RemoveAllDeletedUsersFromHashStoreAsync(IEnumerable<int> userIds, CancellationToken cancellationToken)
    {
        return db.NonQueryAsync("DELETE FROM PasswordHasher WHERE UserId NOT IN @userIds", new { userIds }, cancellationToken);
    }

    public string HashPassword(string password) => _hasher.HashPassword(_user, password);

    public bool VerifyHashedPassword(string? hashedPassword, string password)
    {
        return hashedPassword != null && _hasher.VerifyHashedPassword(_user, hashedPassword, password) != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed;
    }
}
