namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users a read returns: All holds archived users and leaves out those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public int[]? UserIds { get; init; }
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
