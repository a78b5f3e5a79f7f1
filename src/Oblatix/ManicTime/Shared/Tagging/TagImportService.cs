/*
 * Runs one INSERT ... SELECT that copies each tag row of the source timeline under the target's
 * key, with the same start, end and tag text.
 */
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Copies tags (TimelineTags rows: start, end, tag text) from one timeline into another.
/// </summary>
public class TagImportService
{
    private readonly DbWorker _db;

    public TagImportService(DbWorker db)
    {
        _db = db;
    }

    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // The statement deletes nothing from the target, so its existing rows stay next to the
        // copies; a source without rows inserts none.
        const string sql = """
                           INSERT INTO TimelineTags (TimelineKey, StartTime, EndTime, Tag)
                           SELECT @target, StartTime, EndTime, Tag FROM TimelineTags WHERE TimelineKey = @source
                           """;
        return _db.NonQueryAsync(sql, new { target = target.TimelineKey, source = source.TimelineKey }, cancellationToken);
    }
}
