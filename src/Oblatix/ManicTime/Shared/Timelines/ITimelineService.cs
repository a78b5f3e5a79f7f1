namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the timeline with its tags; the reason and who deleted it go to the log.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Reads all timelines anew, after their rows were changed by other means.
    /// </summary>
    Task RefreshAllAsync(CancellationToken cancellationToken);
}
