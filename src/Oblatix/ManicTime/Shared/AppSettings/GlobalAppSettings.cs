using Dapper;
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings kept in the GlobalAppSettings table, one JSON value per scope and root key. This server
/// has no tenants, so the current scope is the global one.
/// </summary>
public class GlobalAppSettings
{
    private readonly DbWorker _db;

    public GlobalAppSettings(DbWorker db)
    {
        _db = db;
    }

    public GlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope();

    public GlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(null, false);

    /// <summary>
    /// Values of the given scopes, later scopes winning; with <paramref name="inheritGlobal"/> the
    /// global values stand where those scopes hold none.
    /// </summary>
    public GlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes, bool inheritGlobal)
    {
        var read = scopes ?? [SettingsScope.Global];
        if (inheritGlobal && scopes != null)
            read = [SettingsScope.Global, .. scopes];
        var values = new Dictionary<string, string>();
        foreach (var scope in read)
        {
            foreach (var (rootKey, value) in Read(scope))
                values[rootKey] = value;
        }
        return new GlobalAppSettingsSnapshot(values);
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) => GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) => GetUpdaterForGlobalScopeAsync(cancellationToken);

    /// <summary>
    /// An updater of the last of <paramref name="scopes"/>. The updater reads and writes that scope
    /// alone, so <paramref name="readScopes"/> is not used.
    /// </summary>
    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, SettingsScope[]? readScopes, CancellationToken cancellationToken)
    {
        var scope = scopes[^1];
        return Task.FromResult(new GlobalAppSettingsUpdater(_db, scope, Read(scope)));
    }

    private Dictionary<string, string> Read(SettingsScope scope)
    {
        using var connection = _db.Open();
        return connection.Query<(string RootKey, string Value)>("SELECT RootKey, Value FROM GlobalAppSettings WHERE Scope = @Key", scope)
            .ToDictionary(row => row.RootKey, row => row.Value);
    }
}
