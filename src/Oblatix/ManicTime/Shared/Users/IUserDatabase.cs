namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    /// <summary>
    /// Raised with the user's id after its row was saved or deleted.
    /// </summary>
    event Action<int>? UserChanged;

    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts a new user (Id 0) or updates the stored one, and returns the stored row.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken);

    Task<ServerUser?> GetOrNullAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// The ids of every stored user, those marked as deleted too.
    /// </summary>
    Task<int[]> GetAllIdsAsync(CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}
