/*
 * Integration tests against a shared server fixture that cover merging a tag timeline into the
 * server-tag timeline, building timeline error messages, and the per-key timeline update lock.
 * Timelines are seeded by inserting rows straight into the database and then refreshing the
 * timeline service. Because xUnit shares one fixture across the class, each test uses its own
 * timeline keys and user names, so rows left by one test do not collide with another's.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Server.Tests;

public class TimelineTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public TimelineTests(ServerFactory server)
    {
        _server = server;
    }

    /// <summary>
    /// Seeds one timeline: a TimelineGroups row with the fixed device name 'laptop', plus one
    /// TimelineTags row per tag, all over the same one-hour span. RefreshAllAsync runs after the
    /// inserts so the timeline service is reloaded from the rows just written before any test calls
    /// it.
    /// </summary>
    private async Task AddTimelineAsync(string key, int ownerId, string schema, params string[] tags)
    {
        var db = _server.Get<DbWorker>();
        await db.NonQueryAsync("INSERT INTO TimelineGroups (TimelineKey, UserId, SchemaName, DeviceName) VALUES (@key, @ownerId, @schema, 'laptop')", new { key, ownerId, schema });
        foreach (var tag in tags)
            await db.NonQueryAsync("INSERT INTO TimelineTags (TimelineKey, StartTime, EndTime, Tag) VALUES (@key, '2026-01-01 09:00', '2026-01-01 10:00', @tag)", new { key, tag });
        await _server.Get<ITimelineService>().RefreshAllAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Merge_MovesTagsIntoTheServerTagTimeline_AndRefusesWhatItCannotMerge()
    {
        var owner = await _server.AddUserAsync("Owner", "pass", "token-owner");
        await AddTimelineAsync("server-tags", owner.Id, ServerTagTimelineService.ServerTagSchemaName);
        await AddTimelineAsync("source", owner.Id, "Tags", "project a", "project b");
        // This timeline belongs to a user id other than the caller's, which the merge below must
        // reject.
        await AddTimelineAsync("orphan", owner.Id + 100, "Tags", "lost");
        var db = _server.Get<DbWorker>();

        // Without the Administrators role the merge is refused, and the count that follows proves
        // the source tags were left in place.
        using (var plain = _server.ScopeAs(owner))
        {
            var service = plain.ServiceProvider.GetRequiredService<MyTimelinesControllerService>();
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("source", CancellationToken.None));
        }
        Assert.Equal(2, await db.ValueAsync<int>("SELECT COUNT(*) FROM TimelineTags WHERE TimelineKey = 'source'"));

        using var scope = _server.ScopeAs(owner, ServerRoleDatabase.Administrators);
        var merger = scope.ServiceProvider.GetRequiredService<MyTimelinesControllerService>();
        // An unknown key, a timeline owned by someone else, and the server-tag timeline itself are
        // each rejected before anything is moved.
        await Assert.ThrowsAsync<NotFoundException>(() => merger.MergeTimelineIntoServerTagTimelineAsync("unknown", CancellationToken.None));
        await Assert.ThrowsAsync<OperationValidationException>(() => merger.MergeTimelineIntoServerTagTimelineAsync("orphan", CancellationToken.None));
        await Assert.ThrowsAsync<OperationValidationException>(() => merger.MergeTimelineIntoServerTagTimelineAsync("server-tags", CancellationToken.None));

        // A successful merge copies both tags into the server-tag timeline, removes the source
        // group row, and leaves the timeline service returning null for the source key.
        await merger.MergeTimelineIntoServerTagTimelineAsync("source", CancellationToken.None);
        Assert.Equal(["project a", "project b"], (await db.ValueColumnAsync<string>("SELECT Tag FROM TimelineTags WHERE TimelineKey = 'server-tags' ORDER BY Tag")).ToArray());
        Assert.Equal(0, await db.ValueAsync<int>("SELECT COUNT(*) FROM TimelineGroups WHERE TimelineKey = 'source'"));
        Assert.Null(await _server.Get<ITimelineService>().GetTimelineAsync("source", CancellationToken.None));
    }

    [Fact]
    public async Task ErrorMessage_NamesTheTimelineWhenItIsKnown()
    {
        var owner = await _server.AddUserAsync("Writer", "pass", "token-writer");
        await AddTimelineAsync("writer-tags", owner.Id, "Tags");
        var helper = _server.Get<ErrorHelper>();
        var error = new InvalidOperationException("broken");

        // When the key resolves, the message names the key, the owner's display name, the device
        // name set by AddTimelineAsync and the schema, then the exception type and text. For an
        // unknown key only the key is named. Only the prefix is checked.
        Assert.StartsWith("Error on timeline writer-tags, Writer Display, laptop, Tags. System.InvalidOperationException: broken",
            await helper.CreateTimelineErrorMessageAsync(error, "writer-tags", CancellationToken.None));
        Assert.StartsWith("Error on timeline nowhere. System.InvalidOperationException: broken",
            await helper.CreateTimelineErrorMessageAsync(error, "nowhere", CancellationToken.None));
    }

    [Fact]
    public async Task TimelineLock_TimesOutWhileHeld_AndIsFreeAfterRelease()
    {
        var locks = _server.Get<TimelineLockService>();
        // The key has no timeline rows; the lock is taken by key alone. While the first handle is
        // held, a second request with a 50 ms wait throws TimeoutException. After Dispose, the
        // same request succeeds at once.
        var held = await locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromSeconds(1), CancellationToken.None);
        await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromMilliseconds(50), CancellationToken.None));
        held.Dispose();
        (await locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromMilliseconds(50), CancellationToken.None)).Dispose();
    }
}
