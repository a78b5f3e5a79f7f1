using Oblatix.ManicTime.Server.DbWorkers;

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
