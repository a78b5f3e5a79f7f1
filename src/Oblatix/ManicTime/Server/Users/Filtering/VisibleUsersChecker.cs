using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

/// <summary>
/// This class checks which users are visible for current user doing request
/// </summary>
public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Returns all server users which are visible to current request's user
    /// </summary>
    /// <remarks>
    /// The user always can see its own user. Other user visibility depends on its visibility which respects memberships and multitenancy settings
    /// </remarks>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var users = await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        return users;
    }

    /// <summary>
    /// Returns server user from <paramref name="userIdsToCheck"/> which are visible to current request's user
    /// </summary>
    /// <remarks>
    /// The user always can see its own user. Other user visibility depends on its visibility which respects memberships and multitenancy settings
    /// </remarks>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // An empty list means there is nothing to check and returns empty. Null means all users.
        if (userIdsToCheck?.Length == 0)
        {
            return Array.Empty<ServerUser>();
        }

        // With multitenancy on, only the current user can ever be returned, with no database query
        // or role check.
        if (_multitenancySettings.Enabled)
        {
            // Multitenancy and no ViewUsers role. In that case we can only see our own user
            if (userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId))
            {
                return new[] { _userAccessor.User };
            }

            return Array.Empty<ServerUser>();
        }

        // Asking only about oneself skips the database and the role check, because the own user is
        // always visible.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            // Always visible user
            return new[] { _userAccessor.User };
        }

        // Users are loaded before the role check because a ViewUsers holder gets this list
        // unfiltered.
        var users = (userIdsToCheck ==  null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false));


        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var otherTeamMembersCurrentUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        // Without ViewUsers, only authorized team members plus the current user survive. For
        // example, asking for 3, 5 and own id 7 while authorized for member 5 returns 5 and 7.
        var returnUserIds = otherTeamMembersCurrentUserIsAuthorized.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
