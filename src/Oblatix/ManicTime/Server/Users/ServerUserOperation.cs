namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What may be done to a user.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Delete,
    Deactivate,
    Unarchive,
    Lock,
    Unlock,
    ResetPassword,
    ChangeEmail
}
