/*
 * Classifies each console entry as normal, error or verbose.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Normal,
    Error,
    Verbose
}
