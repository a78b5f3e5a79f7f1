using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Display names of Windows accounts from the account directory.
/// </summary>
public class AdInfoService(IWindowsUserFinder windowsUserFinder)
{
    public string? GetDisplayName(string? username)
    {
        var windowsUser = username == null ? null : windowsUserFinder.Find(username);
        return windowsUser?.GetUserDetailsAsync(TimeSpan.FromSeconds(30), CancellationToken.None).GetAwaiter().GetResult()?.Name;
    }
}
