using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Who the code runs for; the current one is the tenant that tenant-wide stores act on.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes)
{
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current
    {
        get => CurrentContext.Value;
        internal set => CurrentContext.Value = value;
    }

    /// <summary>
    /// The current tenant: the user of the current context.
    /// </summary>
    public static int CurrentTenantId => Current?.User.Id ?? throw new InvalidOperationException("No user context is current.");
}
