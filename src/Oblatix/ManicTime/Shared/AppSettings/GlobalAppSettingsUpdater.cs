/*
 * Keeps one scope's values in memory, lets callers set or delete root keys as JSON, and records
 * which keys changed and which were removed. CommitAsync deletes the removed keys and upserts the
 * changed ones in one transaction, then clears both records so that a second commit writes
 * nothing. Get reads the uncommitted edits too.
 */
using Dapper;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes to one scope's settings; CommitAsync writes the keys set or deleted, together.
/// </summary>
public class GlobalAppSettingsUpdater : IDisposable
{
    private readonly DbWorker _db;
    private readonly SettingsScope _scope;
    /// <summary>
    /// These are the values the updater was created with, edited in place by Set and Delete.
    /// </summary>
    private readonly Dictionary<string, string> _values;
    private readonly HashSet<string> _deleted = new();
    private readonly HashSet<string> _changed = new();

    public GlobalAppSettingsUpdater(DbWorker db, SettingsScope scope, Dictionary<string, string> values)
    {
        _db = db;
        _scope = scope;
        _values = values;
    }

    public T? Get<T>(string rootKey) => _values.TryGetValue(rootKey, out var value) ? JsonConvert.DeserializeObject<T>(value) : default;

    public void Set<T>(string rootKey, T value)
    {
        _values[rootKey] = JsonConvert.SerializeObject(value);
        _changed.Add(rootKey);
        // This keeps a key in only one of the two sets, so whichever of Set or Delete came last
        // decides what the commit writes.
        _deleted.Remove(rootKey);
    }

    public void Delete(string rootKey)
    {
        // A key that is not present, for example one deleted twice, queues no DELETE.
        if (_values.Remove(rootKey))
            _deleted.Add(rootKey);
        _changed.Remove(rootKey);
    }

    public string[] GetAllRootKeys() => _values.Keys.ToArray();

    public void SetDeploymentContent(DeploymentFileDto content) => Set(GlobalAppSettingsKeys.Deployment, content);

    public List<CustomWorkTime> GetWorkTimeCustomWorkTime() => Get<List<CustomWorkTime>>(GlobalAppSettingsKeys.WorkTimeCustomWorkTime) ?? new();

    public void SetWorkTimeCustomWorkTime(List<CustomWorkTime> customWorkTimes) => Set(GlobalAppSettingsKeys.WorkTimeCustomWorkTime, customWorkTimes);

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _db.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // All DELETE statements run before the upserts on the one transaction. If a statement
        // throws, the transaction is disposed without commit and the records stay, so a later
        // commit tries the same keys again.
        foreach (var rootKey in _deleted)
            await connection.ExecuteAsync("DELETE FROM GlobalAppSettings WHERE Scope = @Scope AND RootKey = @rootKey", new { Scope = _scope.Key, rootKey }, transaction);
        foreach (var rootKey in _changed)
            await connection.ExecuteAsync("INSERT OR REPLACE INTO GlobalAppSettings (Scope, RootKey, Value) VALUES (@Scope, @rootKey, @value)", new { Scope = _scope.Key, rootKey, value = _values[rootKey] }, transaction);
        await transaction.CommitAsync(cancellationToken);
        _deleted.Clear();
        _changed.Clear();
    }

    public void Dispose()
    {
    }
}
