namespace Oblatix.ManicTime.Server.SignalR;

/// <summary>
/// Hands notifications to the push-notification service.
/// </summary>
public class NotificationPublisher(FcmPushClient pushClient)
{
    public Task PublishAsync(FcmNotification notification, CancellationToken cancellationToken = default) => pushClient.SendAsync(notification, cancellationToken);
}
