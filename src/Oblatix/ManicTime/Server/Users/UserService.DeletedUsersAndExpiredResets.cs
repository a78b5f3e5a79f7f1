/*
 * Two maintenance passes over the user store. One loads users including those marked deleted and
 * removes each deleted user's references. The other clears pending password resets that are over a
 * day old or have no request date, saving each affected user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users {
    public partial class UserService : IUserService {
        public async Task RemoveAllDeletedUserReferences (CancellationToken cancellationToken) {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences", null);

            // IncludeMarkedAsDeleted is set so users flagged as deleted appear in the result; the
            // Where below keeps only those.
            var users = await _userDatabase.GetAsync (UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait (false);
            foreach (var user in users.Where (a => a.Deleted)) {
                // Users are handled one after another, each awaited before the next.
                await RemoveAllUserReferencesAsync (user, cancellationToken).ConfigureAwait (false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync (CancellationToken cancellationToken) {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);

            var users = await _userDatabase.GetAsync (UserDatabaseQuery.All, cancellationToken).ConfigureAwait (false);
            foreach (var user in users.Where (a => {
                         if (a.PasswordResetSecret != null) {
                             if (a.PasswordResetDate != null) {
                                 // For example, a reset dated 30 hours ago gives TotalDays 1.25
                                 // and is cleared, while one exactly 24 hours old gives 1 and is
                                 // kept.
                                 var ageOfPasswordResetRequest = DateTime.Now.Subtract (a.PasswordResetDate.Value);
                                 return ageOfPasswordResetRequest.TotalDays > 1;
                             }
                             // A secret without a date cannot be aged, so it counts as expired.
                             return true;
                         }
                         return false;
                     })) {
                // Each cleared user is saved with its own call.
                await _userDatabase.SaveAsync (user.RemoveResetPassword (), cancellationToken).ConfigureAwait (false);
            }
        }
    }
}
