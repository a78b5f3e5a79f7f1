using System.Collections.Concurrent;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The timelines in TimelineGroups, kept in memory from the first read until RefreshAllAsync.
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly DbWorker _db;
    /// <summary>
    /// Null until the first read. RefreshAllAsync replaces the whole set, never single entries.
    /// </summary>
    private ConcurrentDictionary<string, Timeline>? _timelines;

    public TimelineService(DbWorker db)
    {
        _db = db;
    }

    private async Task<ConcurrentDictionary<string, Timeline>> GetAllAsync(CancellationToken cancellationToken)
    {
        return _timelines ??= await ReadAsync(cancellationToken);
    }

    private async Task<ConcurrentDictionary<string, Timeline>> ReadAsync(CancellationToken cancellationToken)
    {
        // UserId goes through Convert.ToInt32 so an int or a long value both work. For a NULL
        // DeviceName, "as string" gives null.
        var timelines = await _db.ObjectColumnAsync("SELECT TimelineKey, UserId, SchemaName, DeviceName FROM TimelineGroups", record =>
            new Timeline((string)record["TimelineKey"], Convert.ToInt32(record["UserId"]), new TimelineSchema(new TimelineType((string)record["SchemaName"])), record["DeviceName"] as string), cancellationToken);
        // Rows with a duplicate TimelineKey make ToDictionary throw.
        return new(timelines.ToDictionary(timeline => timeline.TimelineKey));
    }

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        return (await GetAllAsync(cancellationToken)).GetValueOrDefault(timelineKey);
    }

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return (await GetAllAsync(cancellationToken)).Values.ToArray();
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        // The row goes first. The cached entry is removed only after that statement succeeds, so a
        // failed delete leaves the cache matching the table.
        await _db.NonQueryAsync("DELETE FROM TimelineGroups WHERE TimelineKey = @timelineKey", new { timelineKey }, cancellationToken);
        (await GetAllAsync(cancellationToken)).TryRemove(timelineKey, out _);
        // A null deletedByUserId is logged as a deletion by the server.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted by {deletedByUserId?.ToString() ?? "the server"}: {reason}");
    }

    public async Task RefreshAllAsync(CancellationToken cancellationToken)
    {
        // The new set is read completely before it is swapped in, so readers keep the old set
        // until then.
        _timelines = await ReadAsync(cancellationToken);
    }
}
