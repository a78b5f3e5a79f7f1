/*
 * Data holder that identifies a screenshot by user, environment, capture time and sequence number;
 * Create fills all four properties.
 */
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string? OpenIdConnectUserId { get; set; }
    public string? EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    public static ScreenshotDocumentsResource Create(string? OpenIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        // In the initializer, the left OpenIdConnectUserId binds to the new object's property and
        // the right one to the parameter of the same name.
        return new ScreenshotDocumentsResource
        {
            OpenIdConnectUserId = OpenIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }
}
