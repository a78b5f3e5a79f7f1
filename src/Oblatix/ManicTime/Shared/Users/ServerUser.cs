using System.Data;
using System.Globalization;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// One row of ActiveUsers. Secrets (Token, CookieSecret, LockSecret, PasswordResetSecret) are kept
/// encrypted, Password holds the password hash.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// 0 for a user not yet stored; SaveAsync then inserts a row and assigns the Id.
    /// </summary>
    public int Id { get; init; }
    public int UserId => Id;
    /// <summary>
    /// Empty until set. LoadServerUser always fills UserType and UserKey from the row.
    /// </summary>
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }

    /// <summary>
    /// The full account name, as a Windows account's DOMAIN\name.
    /// </summary>
    public string? FullName => Username;
    public string? DisplayName { get; init; }
    public string? Name => DisplayName;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Nickname { get; init; }
    public string? WindowsName { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? AuthenticationError { get; init; }
    public int? PrimaryTeamId { get; init; }
    /// <summary>
    /// New users start active.
    /// </summary>
    public bool Active { get; init; } = true;
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public int Version { get; init; }

    /// <summary>
    /// Where the user comes from: a Windows account (keyed by its security id) or a user of this server.
    /// </summary>
    public IUserSource Source => UserType == nameof(UserSourceType.Windows) ? new WindowsUser(UserKey, Username ?? "") : new ManicTimeUser(Username ?? UserKey);

    /// <summary>
    /// Falls back to the user name when no display name is set.
    /// </summary>
    public string? GetName() => DisplayName ?? Username;

    /// <summary>
    /// The user as logs name it: type, user name and id (never its secrets).
    /// </summary>
    public override string ToString() => $"{UserType}/{Username} ({Id})";

    /// <summary>
    /// Every change below returns a copy through with. The stored row changes only when the copy is
    /// saved.
    /// </summary>
    public ServerUser Update(string username, string? displayName, string userKey) => this with { Username = username, DisplayName = displayName, UserKey = userKey };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Clears LockSecret and sets new password, token and cookie secret in the same copy.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) => this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Clears the reset secret and date first, so the result carries no pending reset.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) => RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Active = false };

    /// <summary>
    /// Only sets the flag; the row stays in ActiveUsers.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// The mail error is kept in AuthenticationError.
    /// </summary>
    public ServerUser SetMailError(string? mailError) => this with { AuthenticationError = mailError };

    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? lockSecret = null)
    {
        // Id stays 0, so saving the result inserts a new row.
        return new ServerUser { UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, LockSecret = lockSecret };
    }

    public static ServerUser LoadServerUser(IDataRecord record)
    {
        // "as string" gives null for DBNull and for values that are not text.
        string? Text(string name) => record[name] as string;
        // Any non-zero integer counts as true. A NULL flag makes Convert.ToInt64 throw.
        bool Flag(string name) => Convert.ToInt64(record[name]) != 0;
        // Password is read from the PasswordMd5Hash column. PasswordResetSecret is converted to
        // text whatever its stored type. PasswordResetDate is parsed with the invariant culture,
        // so the stored text must be in an invariant format.
        return new ServerUser
        {
            Id = Convert.ToInt32(record["Id"]),
            UserType = Text("UserType")!,
            UserKey = Text("UserKey")!,
            Username = Text("Username"),
            DisplayName = Text("DisplayName"),
            FirstName = Text("FirstName"),
            LastName = Text("LastName"),
            Nickname = Text("Nickname"),
            WindowsName = Text("WindowsName"),
            Password = Text("PasswordMd5Hash"),
            Token = Text("Token"),
            CookieSecret = Text("CookieSecret"),
            LockSecret = Text("LockSecret"),
            PasswordResetSecret = record["PasswordResetSecret"] is DBNull ? null : Convert.ToString(record["PasswordResetSecret"], CultureInfo.InvariantCulture),
            PasswordResetDate = Text("PasswordResetDate") is { } date ? DateTime.Parse(date, CultureInfo.InvariantCulture) : null,
            AuthenticationError = Text("AuthenticationError"),
            PrimaryTeamId = record["PrimaryTeamId"] is DBNull ? null : Convert.ToInt32(record["PrimaryTeamId"]),
            Active = Flag("Active"),
            Archived = Flag("Archived"),
            Deleted = Flag("Deleted"),
            Version = Convert.ToInt32(record["Version"]),
        };
    }
}
