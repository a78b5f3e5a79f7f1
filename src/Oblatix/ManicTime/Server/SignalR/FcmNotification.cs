namespace Oblatix.ManicTime.Server.SignalR;

/// <summary>
/// A push notification of a change, for the devices of MainUserId.
/// </summary>
public record FcmNotification(string Type)
{
    public int MainUserId { get; init; }

    public bool EmailReminder { get; init; } = true;
}
