using System.Net.Mail;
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

    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// The stored user this one stands for, as an IAuthProvider puts it here.
    /// </summary>
    public object? Name { get; init; }

    /// <summary>
    /// A hard password reset requires it to be greater than 1.
    /// </summary>
    public int ResetExpires { get; init; }

    /// <summary>
    /// The reset secret as the database keeps it, encrypted; null when there is none.
    /// </summary>
    public string? GetPasswordResetSecret() => PasswordResetSecret == null ? null : TripleDesCipher.Encrypt(PasswordResetSecret);

    /// <summary>
    /// True when the user name is an e-mail address.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails { DisplayName = DisplayName });
    }
}
