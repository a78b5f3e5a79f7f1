namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The kinds of user source, named as their UserType.
/// </summary>
public enum UserSourceType
{
    ManicTime,
    Windows
}
