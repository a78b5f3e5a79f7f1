// Stand-in for the push-notification service (Firebase Cloud Messaging), which is not reachable
// from here: each notification handed to it is written to the server's log instead of being sent.
using Oblatix.ManicTime.Server.SignalR;

public class FcmPushClient(ILogger<FcmPushClient> logger)
{
    public Task SendAsync(FcmNotification notification, CancellationToken cancellationToken)
    {
        logger.LogInformation("Push notification {Type} for user {UserId} (e-mail reminder: {EmailReminder})", notification.Type, notification.MainUserId, notification.EmailReminder);
        return Task.CompletedTask;
    }
}
