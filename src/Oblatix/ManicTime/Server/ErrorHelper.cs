/*
 * Builds an error text for a failing timeline, with its owner name, device name and schema type
 * added where they can be found. CreateTimelineErrorMessageAsync asks GetTimelineInfoAsync for
 * these details, which looks up the timeline and then its owner through the two injected services.
 * Any failure during that lookup is logged and turned into null, so the caller falls back to a
 * message naming only the key and the exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Helper class for creating error messages for timelines
    /// </summary>
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        /// <summary>
        /// ctor method
        /// </summary>
        /// <param name="timelineService"></param>
        /// <param name="userDatabase"></param>
        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;

        }
        
        /// <summary>
        /// Creates error message for timeline
        /// </summary>
        /// <param name="ex">Exception for error</param>
        /// <param name="timelineKey">Timeline key</param>
        /// <param name="cancellationToken"></param>
        /// <returns>String with error message</returns>
        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Null covers both a missing timeline and a failed lookup; the exception text is still
            // included in either case.
            if (timelineInfo == null)
            {
                return $"Error on timeline {timelineKey}. {ex}";
            }
            return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        #region private helper methods

        private async Task<Tuple<string, string, string, string>?> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);

                // SingleOrDefault yields null when no user matches the owner id, which becomes an
                // empty owner name below; it throws if several match, and the catch turns that
                // into null.
                var owner = users.SingleOrDefault();

                return Tuple.Create(timelineKey, owner == null ? "" : owner.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        #endregion
    }
}
