using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// A scope whose databases act on the user's rows.
    /// </summary>
    Task<UserContextScope> CreateAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Makes the context current (its user the tenant) until the result is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory(DbWorker db, IUserDatabase userDatabase) : IUserContextScopeFactory
{
    public Task<UserContextScope> CreateAsync(int userId, CancellationToken cancellationToken)
    {
        return Task.FromResult(new UserContextScope(db, userDatabase, userId));
    }

    public IDisposable Create(UserContext userContext)
    {
        var previous = UserContext.Current;
        UserContext.Current = userContext;
        return new ContextRestorer(previous);
    }

    private sealed class ContextRestorer(UserContext? previous) : IDisposable
    {
        public void Dispose() => UserContext.Current = previous;
    }
}

/// <summary>
/// The databases of one user.
/// </summary>
public class UserContextScope(DbWorker db, IUserDatabase userDatabase, int userId) : IAsyncDisposable
{
    public UserContextUserDatabase UserDatabase { get; } = new(userDatabase, userId);
    public UserRowsDatabase ProductivityAssignmentDatabase { get; } = new(db, "DELETE FROM ProductivityAssignmentDatabase WHERE UserId = @userId", userId);
    public CategoryDatabase CategoryDatabase { get; } = new(db, userId);
    public LeaveDatabase LeaveDatabase { get; } = new(db);
    public AllowedLeaveDatabase AllowedLeaveDatabase { get; } = new(db, userId);
    public AnnualLeaveDatabase AnnualLeaveDatabase { get; } = new(db, userId);
    public UserRowsDatabase ActiveSessionDatabase { get; } = new(db, "DELETE FROM ActiveSessionDatabase WHERE UserId = @userId", userId);
    public UserRowsDatabase TimelineDatabase { get; } = new(db, "DELETE FROM TimelineGroups WHERE UserId = @userId", userId);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// The user of a scope.
/// </summary>
public class UserContextUserDatabase(IUserDatabase userDatabase, int userId)
{
    /// <summary>
    /// How the user signs in: its user type.
    /// </summary>
    public async Task<string[]> GetSourcesAsync(CancellationToken cancellationToken)
    {
        return (await userDatabase.GetOrNullAsync(userId, cancellationToken)) is { } user ? [user.UserType] : [];
    }

    public Task<ServerUser> EditAsync(ServerUser user, UserEditCommand command, CancellationToken cancellationToken)
    {
        return userDatabase.SaveAsync(user.Apply(command, string.Empty), cancellationToken);
    }
}

/// <summary>
/// One store's rows of a user, deleted by one parameterised statement.
/// </summary>
public class UserRowsDatabase(DbWorker db, string deleteSql, int userId)
{
    public Task DeleteAllForUserAsync(CancellationToken cancellationToken) => db.NonQueryAsync(deleteSql, new { userId }, cancellationToken);
}

/// <summary>
/// A user's categories (table CategoryDatabase); custom ones belong to that user alone.
/// </summary>
public class CategoryDatabase(DbWorker db, int userId)
{
    public Task DeleteCustomCategoriesForUserAsync(CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM CategoryDatabase WHERE UserId = @userId AND IsCustom = 1", new { userId }, cancellationToken);
}
