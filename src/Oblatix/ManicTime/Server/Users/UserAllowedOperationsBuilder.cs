using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The operations a user's state allows: an archived user can be brought back only while seats are
/// free, and passwords, e-mail and locks exist only for users of this server when the server signs
/// users in itself.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    /// <summary>
    /// What nobody may do to their own user.
    /// </summary>
    private static readonly ServerUserOperation[] NotOnSelf = [ServerUserOperation.Delete, ServerUserOperation.Deactivate, ServerUserOperation.Lock];

    public IEnumerable<ServerUserOperation> Build(ServerUser user, bool withCurrentUser)
    {
        var operations = new List<ServerUserOperation> { ServerUserOperation.Edit, ServerUserOperation.Delete };
        if (user.Active)
            operations.Add(ServerUserOperation.Deactivate);
        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Unarchive);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(user.LockSecret == null ? ServerUserOperation.Lock : ServerUserOperation.Unlock);
            operations.AddRange([ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail]);
        }
        return withCurrentUser && user.Id == currentUserId ? operations.Except(NotOnSelf) : operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
{
    /// <summary>
    /// The operations the user's state allows, whoever asks.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => builder.Build(user, false).ToHashSet();

    /// <summary>
    /// The same, less what the current user may not do to itself.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> GetAllowedOperationsWithCurrentUser(ServerUser user) => builder.Build(user, true).ToHashSet();
}

/// <summary>
/// Operations by who asks: a super moderator may do all, others what their restrictions grant,
/// and anybody may edit their own user.
/// </summary>
public class AllowedOperationsProvider
{
    public IReadOnlySet<ServerUserOperation> GetAllForSuperModerator() => Enum.GetValues<ServerUserOperation>().ToHashSet();

    public IReadOnlySet<ServerUserOperation> GetAllowedForUser(ServerUser user, int currentUserId, IReadOnlySet<ServerUserOperation>? allowedByRestrictions)
    {
        var allowed = new HashSet<ServerUserOperation>(allowedByRestrictions ?? new HashSet<ServerUserOperation>());
        if (user.Id == currentUserId)
            allowed.Add(ServerUserOperation.Edit);
        return allowed;
    }
}
