using Oblatix.ManicTime.Shared.System;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user that signs in with the server's own user name and password; its key is the lower-case
/// user name.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => "ManicTime";

    public string UserKey => Username.ToLower();

    public string Username { get; }

    public string? DisplayName { get; }

    public string? Password { get; }

    public string? Token { get; }

    public string? CookieSecret { get; }

    public string? LockSecret { get; }

    public string? PasswordResetSecret { get; }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails { DisplayName = DisplayName });
    }

    public override string ToString() => UserType + "/" + UserKey;
}
