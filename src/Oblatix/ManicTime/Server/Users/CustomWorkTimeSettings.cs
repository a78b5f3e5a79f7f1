namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A user's own work time settings (the current row of CustomWorkTimeSettings).
/// </summary>
public record CustomWorkTimeSettings(WeekStartDay WeekStartDay)
{
    /// <summary>
    /// Settings that leave everything unspecified.
    /// </summary>
    public static CustomWorkTimeSettings CreateAllUnspecified() => new(WeekStartDay.Unspecified);
}

public enum WeekStartDay
{
    Unspecified,
    Monday,
    Saturday,
    Sunday
}
