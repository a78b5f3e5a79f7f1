/*
 * Removes users and data tied to them. Deactivate finds a user by type and key and saves its
 * deactivated form. Delete finds a user by id, saves its deleted form and then clears its
 * references. The other two methods remove custom work-time entries for a local user id from the
 * application settings, and timelines whose user key is that id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> Deactivate(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // SingleOrDefault gives null when nothing matches and throws when more than one user
            // matches.
            var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
                serverUser.UserType,
                serverUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // The caller gets null, not an exception, when no user matches.
            if (existingUser == null)
                return null;

            var user = existingUser.Deactivate();
            return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete", null))
            {
                var user =
                    (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId),
                        cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                // Missing or already deleted users are skipped, so a repeated call neither saves
                // again nor removes references again.
                if (user != null && !user.Deleted)
                {
                    var saved =
                        await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
                    // Reference removal works on the instance returned by the save, not on the one
                    // that was loaded.
                    user = saved;

                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task DeleteLocalServerUsersSingleUserWorkTime(int userId, CancellationToken cancellationToken)
        {
            var globalAppSettings = _globalAppSettings.GetSnapshot(null, false);

            // The plain updater is used only with OpenIdConnect plus multitenancy; otherwise the
            // global-scope updater is used. Neither request can be cancelled by the caller's
            // token.
            using var globalAppSettingsUpdater =
                globalAppSettings.AuthenticationType() == "OpenIdConnect" && globalAppSettings.MultitenancyEnabled()
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            var customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
            var singleUserWorkTimes =
                customWorkTimes.Where(x => x.HasLocalUser && x.LocalUserId == userId).ToArray();
            // Changes are committed only if an entry was removed.
            if (singleUserWorkTimes.Any())
            {
                customWorkTimes.RemoveRange(singleUserWorkTimes);
                globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);

                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteUserTimelines(int userId, CancellationToken cancellationToken)
        {
            // Keys are compared as text, so user id 42 matches a timeline key of "42".
            var timelines =
                (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(x =>
                    x.UserKey == userId.ToString());

            // Timelines are deleted one at a time; an exception stops the loop and leaves later
            // timelines in place.
            foreach (var timeline in timelines)
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
