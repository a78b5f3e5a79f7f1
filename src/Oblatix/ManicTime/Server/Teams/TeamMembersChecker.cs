using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

/// <summary>
/// What the current user may do over members of the teams it manages.
/// </summary>
public class TeamMembersChecker
{
    /// <summary>
    /// The operations a team's manager holds over the team's other members.
    /// </summary>
    private static readonly Operation[] ManagerOperations = [Operation.ViewUsers];

    private readonly IUserAccessor _userAccessor;
    private readonly TeamDatabase _teamDatabase;

    public TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
    {
        _userAccessor = userAccessor;
        _teamDatabase = teamDatabase;
    }

    /// <summary>
    /// The other members of the teams in which the current user is a manager, when managers hold
    /// <paramref name="operation"/>; none otherwise.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        if (!ManagerOperations.Contains(operation))
            return [];
        var userId = _userAccessor.User.UserId;
        return (await _teamDatabase.GetAllAsync(cancellationToken))
            .Where(team => team.Members.Any(member => member.UserId == userId && member.IsManager))
            .SelectMany(team => team.Members)
            .Where(member => member.UserId != userId)
            .DistinctBy(member => member.UserId)
            .ToArray();
    }
}
