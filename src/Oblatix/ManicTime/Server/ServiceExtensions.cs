namespace Oblatix.ManicTime.Server;

public static class ServiceExtensions
{
    /// <summary>
    /// Invokes <paramref name="getter"/> and tells whether it answers <paramref name="value"/>;
    /// the call is timed under <paramref name="operationName"/>.
    /// </summary>
    public static bool InvokeEquals<T>(this Func<T> getter, T value, string operationName)
    {
        using var _ = Oblatix.ManicTime.Shared.Profiling.Profiler.Task(operationName);
        return EqualityComparer<T>.Default.Equals(getter(), value);
    }

    public static bool InvokeEquals(this string? value, string? other) => string.Equals(value, other, StringComparison.Ordinal);
}
