namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user that must already exist was not found.
/// </summary>
public class UserNotFoundException() : Exception("User not found.");
