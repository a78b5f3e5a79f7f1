/*
 * Gives each key its own one-slot SemaphoreSlim, stored with a count of callers that hold or await
 * it. LockAsync counts itself in under a monitor and waits outside it. The returned disposable
 * releases the semaphore and counts out, and the last caller out removes the entry.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// An exclusive asynchronous lock per key; a key's lock is dropped once nobody holds or awaits it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // An unknown key starts with a fresh semaphore and no users; counting in before the
            // wait stops Leave from dropping a semaphore that someone still awaits.
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken);
        }
        catch
        {
            // A cancelled or failed wait has to undo its count, or the entry would never be
            // removed.
            Leave(key);
            throw;
        }
        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        private Action? _release = release;

        /// <summary>
        /// Exchange turns any later Dispose into a no-op, so each lock is released once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
