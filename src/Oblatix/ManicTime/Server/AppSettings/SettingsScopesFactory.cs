using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    /// <summary>
    /// The scopes a user's settings are read from: the global one, then the user's own.
    /// </summary>
    public static SettingsScope[] Create(int userId) => [SettingsScope.Global, new SettingsScope("User", userId.ToString())];
}
