namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// Tags are copied as they are.
    /// </summary>
    Direct
}
