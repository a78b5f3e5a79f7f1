using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Times the block until the result is disposed and writes the time to the debug log.
    /// </summary>
    public static IDisposable Task(string name, object? data = null)
    {
        return new ProfilerTask(name, data, Stopwatch.StartNew());
    }

    private sealed record ProfilerTask(string Name, object? Data, Stopwatch Stopwatch) : IDisposable
    {
        public void Dispose()
        {
            Debug.WriteLine($"{Name} {Data} took {Stopwatch.ElapsedMilliseconds} ms");
        }
    }
}
