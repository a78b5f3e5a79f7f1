using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.SignalR;

/// <summary>
/// Whether changes are pushed to devices (global setting FirebaseEnabled, off by default).
/// </summary>
public class NotificationsSettings(GlobalAppSettings globalAppSettings)
{
    public bool FirebaseEnabled => globalAppSettings.GetSnapshot().Get<bool>(GlobalAppSettingsKeys.FirebaseEnabled);
}
