/*
 * Deletes everything linked to a user, then deletes the user record itself. The first group of
 * deletions (timelines, server roles, leaves, notifications and allowed annual leaves) runs inside
 * a user context scope built for that user. With multitenancy enabled, that group also deletes the
 * tenant's leave types, tag combination lists and all assignments. After the scope closes, the
 * user is removed from each team that lists them, and their custom work-time settings, screenshots
 * and user-scoped app settings are cleared. Without multitenancy, only that user's assignments are
 * deleted; the user record goes last.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.RemoveAllUserReferences");
			// The context has no authorization token and settings scopes created from the user id,
			// and it applies only to calls inside the using block below.
			var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));
			using (_userContextScopeFactory.Create(userContext))
			{
				await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
				await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
				await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
				await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

				// All allowed leaves are loaded and filtered in memory, then copied into an array,
				// so the list is fixed before any deletion starts.
				var allowedLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
					.Where(leave => leave.UserId == user.UserId)
					.ToArray();

				foreach (var allowedLeave in allowedLeaves)
				{
					// Each delete gets CancellationToken.None, so a cancellation requested during
					// this loop does not stop these deletions.
					await _annualLeaveDatabase
						.DeleteAsync(allowedLeave.Id, CancellationToken.None)
						.ConfigureAwait(false);
				}

				if (_multitenancySettings.Enabled)
				{
					await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
					await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

					using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

					assignmentUpdater.DeleteAll();
					await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}

			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			foreach (var team in teams)
			{
				// Teams that do not list the user are skipped, so only changed teams are saved.
				if (!team.Members.Any(member => member.UserId == user.UserId))
				{
					continue;
				}

				var updatedTeam = team.RemoveMember(user.UserId);
				await _teamDatabase.SaveAsync(updatedTeam, cancellationToken).ConfigureAwait(false);
			}

			await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

			await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

			using (var updater = await _globalAppSettings.GetUpdaterAsync(
				new[] { new SettingsScope("User", user.UserId.ToString()) },
				null,
				cancellationToken)
				.ConfigureAwait(false))
			{
				// Every root key under the user's settings scope is deleted, and all removals are
				// written by the single commit below.
				var rootKeys = updater.GetAllRootKeys();

				foreach (var key in rootKeys)
				{
					updater.Delete(key);
				}

				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			// With tenancy on, the tenant's assignments were already deleted above; otherwise only this
			// user's assignments are removed.
			if (!_multitenancySettings.Enabled)
			{
				using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

				assignmentUpdater.DeleteRange(assignment => assignment.UserId == user.UserId);
				await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			// This runs only after every reference above has been removed.
			await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
		}
	}
}
