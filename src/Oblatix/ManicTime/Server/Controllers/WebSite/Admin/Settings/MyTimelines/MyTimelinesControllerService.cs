/*
 * Merges a user's timeline into that user's server tag timeline, then deletes the source. The
 * caller needs the EditTimelines permission. The source must exist, its owner must have a server
 * tag timeline, and the two must differ; otherwise a not-found or validation exception is thrown
 * before anything changes. Tags are imported while the server tag timeline is locked, and the
 * source is then deleted while it is locked.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(
        ITimelineService timelineService, 
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService, 
        TimelineLockService timelineLockService, 
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.EditTimelines);

        // This lookup ignores the caller's cancellation token, while the later steps honor it.
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
        if (sourceTimeline is null)
        {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline is null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }

        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }

        // Each lock waits up to ten seconds and is released when its block ends, so the two
        // timelines are never held at the same time.
        using (await _timelineLockService
            .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Direct, cancellationToken).ConfigureAwait(false);
        }

        // Deletion comes after the import so the source's tags are copied first. Because the steps
        // use separate locks, a failed delete leaves the imported tags in place.
        using (await _timelineLockService
            .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
