/*
 * Finds a user's server-tag timeline by scanning every timeline that the timeline service returns.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService
{
    public const string ServerTagSchemaName = "ServerTags";

    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// The owner's timeline of the server-tag schema, or null.
    /// </summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        // Filters in memory; with several matches the first in the service's order wins, and with
        // none the result is null.
        return (await _timelineService.GetTimelinesAsync(cancellationToken))
            .FirstOrDefault(timeline => timeline.OwnerId == ownerId && timeline.Schema.Type.Name == ServerTagSchemaName);
    }
}
