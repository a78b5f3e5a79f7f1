/*
 * User account changes backed by the ActiveUsers table and related settings tables: primary team,
 * email, display name, password hard reset, deactivation and removal of a user's data, plus the
 * license seat check and per-user allowed operations. Most write paths follow the same order: run
 * SQL through db, reload the user with cacheService.ReloadUserAsync so later reads see the new
 * row, then write a userLogService entry and, if Firebase is enabled, publish an FcmNotification.
 */
using System.Data;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.SignalR;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using static Oblatix.ManicTime.Server.Users.ServerUserOperation;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        using (logger.BeginScope("Set primary team {TeamId} for {UserId}."))
        {
            int? originalValue = await cacheService.GetUserPrimaryTeamIdAsync(userId, cancellationToken);

            // Nullable comparison, so null to null also counts as unchanged; then no SQL, log or
            // notification happens and the cached user is returned as is.
            if (primaryTeamId == originalValue)
            {
                return await cacheService.GetUserAsync(userId, cancellationToken)
                       ?? throw new NullReferenceException($"User {userId} not found.");
            }

            const string sql = """
                               UPDATE ActiveUsers
                               SET PrimaryTeamId = @primaryTeamId
                               WHERE Id = @serverUserId
                               """;

            await db.NonQueryAsync(sql, new
            {
                primaryTeamId,
                serverUserId = userId
            }, cancellationToken);

            // Reload after the update so the returned user and later cache reads carry the new
            // PrimaryTeamId.
            ServerUser result = await cacheService.ReloadUserAsync(userId, cancellationToken);

            if (notificationsSettings.FirebaseEnabled)
                await publisher.PublishAsync(new FcmNotification("PrimaryTeamChanged") { MainUserId = result.Id }, cancellationToken: cancellationToken);

            // A null team prints as empty quotes, e.g. "from '' to '7'" when a first primary team
            // 7 is set.
            await userLogService.AddLogAsync($"Primary team of user {GetUserDescription(result)} has been set from '{originalValue}' to '{primaryTeamId}'.",
                result.Id,
                authenticatedUserProvider.GetIdOrDefault(),
                cancellationToken);

            return result;
        }
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Reset Password Hard"))
        {
            const string sql = """
                               SELECT WeekStartDay
                               FROM CustomWorkTimeSettings
                               WHERE UserId = @serverUserId
                               AND ChangedAt IS NULL
                               """;

            const string setPasswordSql = """
                                          UPDATE ActiveUsers
                                          SET PasswordResetSecret = @resetSecret
                                          WHERE Id = @serverUserId
                                          """;

            // Any ResetExpires of 1 or less is rejected before anything is written.
            if (manicTimeUser.ResetExpires <= 1)
                throw new ArgumentException($"{nameof(manicTimeUser.ResetExpires)} value must not be 1.");

            // The user's Name must be a ServerUser to yield the row Id; any other type or null
            // throws here, before any write.
            var serverUserId = (manicTimeUser.Name as ServerUser)?.Id ?? throw new NullReferenceException($"Username was not provided by {nameof(IAuthProvider)} implementation.");

            await db.NonQueryAsync(setPasswordSql, new
            {
                serverUserId,
                resetSecret = manicTimeUser.GetPasswordResetSecret()
            }, cancellationToken);

            // Reads the week start day only from the current settings row, the one with no
            // ChangedAt, so it can be kept across the reset.
            WeekStartDay? currentDay = await db.ValueAsync<WeekStartDay?>(sql, new
            {
                serverUserId
            }, cancellationToken);

            // When the user has current custom settings, every custom settings row is deleted and
            // one all-unspecified row is written back with the same WeekStartDay; with no current
            // row the settings stay untouched.
            if (currentDay is not null)
            {
                await DeleteCustomWorkTimeSettingsAsync(serverUserId, cancellationToken);

                CustomWorkTimeSettings unspecifiedSettings = CustomWorkTimeSettings.CreateAllUnspecified() with
                {
                    WeekStartDay = currentDay.Value
                };

                await SetCustomWorkTimeSettingsAsync(serverUserId, unspecifiedSettings, cancellationToken);
            }

            await userLogService.AddLogAsync("Password was hard reset! No users data were modified.",
                serverUserId,
                serverUserId,
                cancellationToken);

            // Runs after the secret and settings changes, and last of all the writes.
            await UpdateSecurityStampAsync(serverUserId, "Password Hard Reset.", cancellationToken);

            return (ServerUser)manicTimeUser.Name;
        }
    }

    public async Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Reset email"))
        {
            const string sql = """
                               UPDATE ActiveUsers
                               SET Email = @email
                               WHERE Id = @userId
                               """;

            await db.NonQueryAsync(sql, new
            {
                userId,
                email
            }, cancellationToken);

            ServerUser serverUser = await cacheService.ReloadUserAsync(userId, cancellationToken);

            // When the changed user is the one making this request, the authenticated user is
            // replaced with the reloaded copy so the session shows the new email.
            if (getCurrentUserId.InvokeEquals(userId, nameof(ChangeUserEmailAsync)))
                authenticatedUserProvider.ResetUser(serverUser);

            await userLogService.AddLogAsync($"Email of user {GetUserDescription(serverUser)} has been changed to {email}", serverUser.Id, authenticatedUserProvider.GetIdOrDefault(), cancellationToken);

            // EmailReminder is set to false on this notification.
            if (notificationsSettings.FirebaseEnabled)
                await publisher.PublishAsync(new FcmNotification("ChangeUserEmail") { MainUserId = userId, EmailReminder = false }, cancellationToken: cancellationToken);
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Update Name from Active Directory"))
        {
            const string sql = "UPDATE ActiveUsers SET DisplayName = @newDisplayName WHERE Id = @id";

            // Returns with no write when the directory has no display name or it matches the
            // stored one.
            string? displayName = adInfoService.GetDisplayName(user.Username);

            if (displayName is null || user.DisplayName.InvokeEquals(displayName))
                return;

            await db.NonQueryAsync(sql, new
            {
                newDisplayName = displayName.Replace(".", " "),
                id = user.Id
            }, cancellationToken);

            await cacheService.ReloadUserAsync(user.Id, cancellationToken);
        }
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Remove all {UserId} references.", user.Id))
        {
            // Project and tag assignments, work time and client settings, view history, timelines
            // and restrictions are removed before the log entry; notes and team membership after
            // it; the UpdateUserData notification goes out last, whatever FirebaseEnabled says.
            await projectsService.UnassignUserFromAllProjectsAsync(user.Id, cancellationToken);
            await tagsService.UnassignUserFromAllTagsAsync(user.Id, cancellationToken);

            await DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);
            await DeleteClientSettingsAsync(user.Id, cancellationToken);
            await projectsService.DeleteUserViewHistoryAsync(user.Id, cancellationToken);

            await DeleteUserTimelinesAsync(user.Id, cancellationToken);
            await restrictions.RemoveUserRestrictionsAsync(user.Id, true, cancellationToken);

            await userLogService.AddLogAsync($"{user} has deleted all of data.", user.Id);

            await DeleteTimelineNotesAsync(user.Id, cancellationToken);
            await teamIndexingService.RemoveMemberFromTeamsAsync(user.Id, cancellationToken);

            await publisher.PublishAsync(new FcmNotification("UpdateUserData") { MainUserId = user.Id }, cancellationToken: cancellationToken);
        }
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Delete customWorkTimeSettings for {UserId}", userId))
        {
            const string getSql = "SELECT Id FROM CustomWorkTimeSettings WHERE UserId = @userId";

            // Segment rows for a settings Id are deleted before the settings row itself, in one
            // batch per Id.
            const string deleteSql = """
                                     DELETE FROM CustomWorkTimeSettingsTimeSegments WHERE CustomWorkTimeSettings = @settingsId;
                                     DELETE FROM CustomWorkTimeSettings WHERE Id = @settingsId;
                                     """;

            // A user can have several settings rows, current and changed ones, so every Id is
            // collected and deleted one by one; with none found the loop does nothing.
            IEnumerable<int> customSettings = await db.ValueColumnAsync<int>(getSql, new
            {
                userId
            }, cancellationToken);

            foreach (int customSetting in customSettings)
                await db.NonQueryAsync(deleteSql, new
                {
                    settingsId = customSetting
                }, cancellationToken);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Delete User Timelines for {UserId}", userId))
        {
            // Removes the user's TimelineGroups rows only.
            const string sql = "DELETE FROM TimelineGroups WHERE UserId = @userId";

            await db.NonQueryAsync(sql, new
            {
                userId
            }, cancellationToken);
        }
    }

    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        // Builds the user object in memory only; nothing is read or written in the database.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using (logger.BeginScope("Deactivate user {UserId}", serverUser.Id))
        {
            // Only the Active flag is cleared; the row and its data stay, and the reloaded user is
            // returned.
            const string sql = "UPDATE ActiveUsers SET Active = 0 WHERE Id = @UserId";

            await db.NonQueryAsync(sql, new
            {
                UserId = serverUser.Id
            }, cancellationToken);

            return await cacheService.ReloadUserAsync(serverUser.Id, cancellationToken);
        }
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // Counts users that are neither deleted nor inactive.
        const string sql = "SELECT * FROM ActiveUsers WHERE Deleted = 0 AND Active = 1";

        IEnumerable<ServerUser> users = await db.ObjectColumnAsync<ServerUser>(sql,
            ServerUser.LoadServerUser, cancellationToken);

        string username = Environment.UserName;

        // True while there are free seats, e.g. 4 users with SeatCount 5. With 5 of 5 it is still
        // true if one active user's Username matches Environment.UserName, the account running
        // this process.
        return users.Count() < serverLicenses.LicenseFile.SeatCount
               || users.Any(user => username.InvokeEquals(user.Username));
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        using (logger.BeginScope("Get allowed operation for users: {Users}", users.Select(x => x.Id.ToString()).Join()))
        {
            // Materialized once, so the checks and ToDictionary below all use the same list; a
            // duplicate user Id makes ToDictionary throw.
            users = users.ToArray();
            if (authorizationService.IsSuperModeratorPolicyFulfilled())
            {
                // A super moderator gets the full operation set for every user, with no
                // restriction lookup.
                return users.ToDictionary(u => u.Id, _ => (IReadOnlySet<ServerUserOperation>)allowedOperationsProvider.GetAllForSuperModerator());
            }
            else
            {
                var allowedOperationsFromRestrictions = await restrictions.GetAllowedOperationsPerUserAsync(users, currentUserId, cancellationToken);
                // Users missing from the restrictions result pass null to GetAllowedForUser
                // through GetValueOrDefault.
                return users.ToDictionary(u => u.Id, u => allowedOperationsProvider.GetAllowedForUser(u, currentUserId, allowedOperationsFromRestrictions.GetValueOrDefault(u.Id)));
            }
        }
    }
}
