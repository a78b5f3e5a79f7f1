/*
 * Response holding a screenshot location string, null until set.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
    public string? Location { get; set; }
}
