using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.SignalR;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly DbWorker db;
    private readonly UserCacheService cacheService;
    private readonly UserLogService userLogService;
    private readonly NotificationPublisher publisher;
    private readonly NotificationsSettings notificationsSettings;
    private readonly AuthenticatedUserProvider authenticatedUserProvider;
    private readonly Func<int?> getCurrentUserId;
    private readonly AdInfoService adInfoService;
    private readonly ProjectsService projectsService;
    private readonly TagsService tagsService;
    private readonly UserRestrictions restrictions;
    private readonly TeamIndexingService teamIndexingService;
    private readonly ServerLicenses serverLicenses;
    private readonly AuthorizationService authorizationService;
    private readonly AllowedOperationsProvider allowedOperationsProvider;

    private ILogger<UserService> logger => _logger;

    /// <summary>
    /// Applies the commands to the stored row of the user, so that changes made since the given copy was read stay.
    /// </summary>
    public async Task<ServerUser> EditUserAsync(ServerUser user, IReadOnlyDictionary<UserEditCommand, string> commands, CancellationToken cancellationToken)
    {
        user = await cacheService.ReloadUserAsync(user.Id, cancellationToken);
        foreach (var (command, value) in commands)
            user = user.Apply(command, value);
        return await _userDatabase.SaveAsync(user, cancellationToken);
    }

    private static string GetUserDescription(ServerUser user) => user.ToString();

    /// <summary>
    /// Gives the user a new security stamp, so that what was issued under the old one is no longer
    /// valid, and logs why.
    /// </summary>
    private async Task UpdateSecurityStampAsync(int userId, string reason, CancellationToken cancellationToken)
    {
        await db.NonQueryAsync("UPDATE ActiveUsers SET SecurityStamp = @stamp WHERE Id = @userId", new { userId, stamp = Guid.NewGuid().ToString("N") }, cancellationToken);
        await cacheService.ReloadUserAsync(userId, cancellationToken);
        await userLogService.AddLogAsync($"Security stamp changed: {reason}", userId, authenticatedUserProvider.GetIdOrDefault(), cancellationToken);
    }

    /// <summary>
    /// Stores the user's current work time settings.
    /// </summary>
    private Task SetCustomWorkTimeSettingsAsync(int userId, CustomWorkTimeSettings settings, CancellationToken cancellationToken)
    {
        return db.NonQueryAsync("INSERT INTO CustomWorkTimeSettings (UserId, WeekStartDay, ChangedAt) VALUES (@userId, @weekStartDay, NULL)",
            new { userId, weekStartDay = (int)settings.WeekStartDay }, cancellationToken);
    }

    /// <summary>
    /// Deletes the client settings kept in the user's settings scope.
    /// </summary>
    private async Task DeleteClientSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", userId.ToString())], null, cancellationToken);
        updater.Delete(GlobalAppSettingsKeys.ClientSettings);
        await updater.CommitAsync(cancellationToken);
    }

    private Task DeleteTimelineNotesAsync(int userId, CancellationToken cancellationToken)
    {
        return db.NonQueryAsync("DELETE FROM TimelineNotes WHERE UserId = @userId", new { userId }, cancellationToken);
    }
}
