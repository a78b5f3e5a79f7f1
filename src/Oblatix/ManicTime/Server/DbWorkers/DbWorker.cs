/*
 * Gives the server one place to reach its SQLite database: the connection string is built once
 * from configuration, and each async helper opens its own connection, runs one Dapper command with
 * the caller's parameters and cancellation token, and disposes the connection before returning.
 * The helpers answer an affected row count, a single scalar, one column as values, or rows mapped
 * by a caller's delegate.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Server.DbWorkers;

/// <summary>
/// Runs SQL on the server's one SQLite database, with foreign keys on; parameters come from anonymous objects as @name.
/// </summary>
public class DbWorker
{
    /// <summary>
    /// Built once in the constructor and shared by every connection this instance opens.
    /// </summary>
    private readonly string _connectionString;

    public DbWorker(IConfiguration configuration)
    {
        // Without Database:Path the file server.db is used; ForeignKeys has SQLite enforce
        // foreign-key constraints on each connection.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = configuration["Database:Path"] ?? "server.db", ForeignKeys = true }.ToString();
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Creates the tables that are missing, from Sql/Schema.sql.
    /// </summary>
    public void ApplySchema()
    {
        // A missing resource gives null here, and the StreamReader constructor then throws
        // ArgumentNullException.
        using var stream = typeof(DbWorker).Assembly.GetManifestResourceStream("Schema.sql")!;
        using var connection = Open();
        connection.Execute(new StreamReader(stream).ReadToEnd());
    }

    public async Task<int> NonQueryAsync(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Answers the affected row count that Dapper reports.
        return await connection.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
    }

    public async Task<T> ValueAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The first column of the first row; with no rows Dapper answers default(T).
        return await connection.ExecuteScalarAsync<T>(new CommandDefinition(sql, param, cancellationToken: cancellationToken))!;
    }

    public async Task<IEnumerable<T>> ValueColumnAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // ToArray collects every row while the connection is still open.
        return (await connection.QueryAsync<T>(new CommandDefinition(sql, param, cancellationToken: cancellationToken))).ToArray();
    }

    public Task<T[]> ObjectColumnAsync<T>(string sql, Func<IDataRecord, T> read, CancellationToken cancellationToken = default)
    {
        // The overload for SQL that has no parameters.
        return ObjectColumnAsync(sql, null, read, cancellationToken);
    }

    public async Task<T[]> ObjectColumnAsync<T>(string sql, object? param, Func<IDataRecord, T> read, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var reader = await connection.ExecuteReaderAsync(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
        var result = new List<T>();
        // read sees the live reader positioned on the current row, so it must copy values out
        // rather than keep the reader.
        while (await reader.ReadAsync(cancellationToken))
            result.Add(read(reader));
        return result.ToArray();
    }
}
