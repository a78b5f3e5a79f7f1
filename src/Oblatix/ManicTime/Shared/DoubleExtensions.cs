namespace Oblatix.ManicTime.Shared;

public static class DoubleExtensions
{
    /// <summary>
    /// Rounds to the nearest whole number; throws when the value does not fit an int.
    /// </summary>
    public static int AsInt32(this double value) => checked((int)Math.Round(value));
}
