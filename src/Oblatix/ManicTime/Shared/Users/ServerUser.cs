using System.Data;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// One row of ActiveUsers. Secrets (Token, CookieSecret, LockSecret, PasswordResetSecret) are kept
/// encrypted, Password holds the password hash.
/// </summary>
public record ServerUser
{
    public int Id { get; init; }
    public int UserId => Id;
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string? DisplayName { get; init; }
    public string? Name => DisplayName;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? WindowsName { get; init; }
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? AuthenticationError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Active { get; init; } = true;
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public string? SecurityStamp { get; init; }
    public int Version { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? lockSecret = null)
    {
        return new ServerUser { UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, LockSecret = lockSecret };
    }

    public static ServerUser LoadServerUser(IDataRecord record)
    {
        string? Text(string name) => record[name] as string;
        bool Flag(string name) => Convert.ToInt64(record[name]) != 0;
        return new ServerUser
        {
            Id = Convert.ToInt32(record["Id"]),
            UserType = Text("UserType")!,
            UserKey = Text("UserKey")!,
            Username = Text("Username"),
            DisplayName = Text("DisplayName"),
            FirstName = Text("FirstName"),
            LastName = Text("LastName"),
            WindowsName = Text("WindowsName"),
            Email = Text("Email"),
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
            SecurityStamp = Text("SecurityStamp"),
            Version = Convert.ToInt32(record["Version"]),
        };
    }
}
