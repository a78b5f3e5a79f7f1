/*
 * Writes console output as one JSON object per line, with entryType and entry fields, and drops
 * every entry type except Normal and Error. Text written with no line ending builds up in a buffer
 * under a lock. The next NewLine write emits that text joined with its own and then clears the
 * buffer.
 */
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            // Filtered types never enter the buffer, so they cannot show up in a later line.
            if (entryType != ConsoleWriterEntryType.Normal && entryType != ConsoleWriterEntryType.Error)
                return;
            
            _continueOutputBuffer.Append(entry);
            
            switch (lineEnding)
            {
                case ConsoleLineEnding.NewLine:
                    Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        entryType = entryType.ToString(),
                        entry = _continueOutputBuffer.ToString(),
                    }));
                    _continueOutputBuffer.Clear();
                    break;

                case ConsoleLineEnding.None:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }

    private readonly object _syncRoot = new();
    private readonly StringBuilder _continueOutputBuffer = new();
}
