using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.SignalR;

/// <summary>
/// Hands notifications to the push-notification service.
/// </summary>
public class NotificationPublisher(FcmPushClient pushClient)
{
    public Task PublishAsync(FcmNotification notification, CancellationToken cancellationToken = default) => pushClient.SendAsync(notification, cancellationToken);
}

/// <summary>
/// Whether changes are pushed to devices (global setting FirebaseEnabled, off by default).
/// </summary>
public class NotificationsSettings(GlobalAppSettings globalAppSettings)
{
    public bool FirebaseEnabled => globalAppSettings.GetSnapshot().Get<bool>(GlobalAppSettingsKeys.FirebaseEnabled);
}
