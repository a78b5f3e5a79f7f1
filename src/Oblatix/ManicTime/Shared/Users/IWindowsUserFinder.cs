using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Looks up accounts in the Windows account directory.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    /// <summary>
    /// The names of the account behind a Windows user source, or null when it is not found.
    /// </summary>
    Task<WindowsUserName?> FindUserNameAsync(IUserSource source, CancellationToken cancellationToken);
}

public record WindowsUserName(string Username, string Domain, string? FirstName, string? LastName, string? Nickname);
