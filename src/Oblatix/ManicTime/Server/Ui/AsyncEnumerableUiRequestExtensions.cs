/*
 * Streams an async sequence as newline-delimited JSON: each item is serialized as the declared
 * type T, followed by a newline, and the stream is flushed before the next item is fetched.
 */
using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        // Serialize entity by entity. Each Oblatix.ManicTime.Shared.Data.Report.ReportDayEntity needs new line
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // Serialization ignores the token, so an item once started is written whole;
            // cancellation is checked when the next item is fetched and on the newline write and
            // flush.
            await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
