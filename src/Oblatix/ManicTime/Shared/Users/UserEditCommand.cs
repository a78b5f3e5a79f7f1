namespace Oblatix.ManicTime.Shared.Users;

public enum UserEditCommand
{
    IncrementVersion,
    ClearWindowsName,
    ChangeFirstName,
    ChangeLastName,
    ChangeNickname
}

public static class UserEditCommandExtensions
{
    /// <summary>
    /// The user with the command applied; <paramref name="value"/> is the new name where the command sets one.
    /// </summary>
    public static ServerUser Apply(this ServerUser user, UserEditCommand command, string value) => command switch
    {
        UserEditCommand.IncrementVersion => user with { Version = user.Version + 1 },
        UserEditCommand.ClearWindowsName => user with { WindowsName = null },
        UserEditCommand.ChangeFirstName => user with { FirstName = value },
        UserEditCommand.ChangeLastName => user with { LastName = value },
        UserEditCommand.ChangeNickname => user with { Nickname = value },
        _ => throw new ArgumentOutOfRangeException(nameof(command), command, null)
    };
}
