namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + "/" + userKey;
}

/// <summary>
/// A user that must already exist was not found.
/// </summary>
public class UserNotFoundException() : Exception("User not found.");
