/// <summary>
/// Holds a license kind with two trimmed text parts, parsed from a stored setting string and shown
/// as display text.
/// </summary>
internal record TagPair(LicenseType Kind2, string? First, string? Second)
{
    public static readonly TagPair Empty = new TagPair(LicenseType.None, null, null);

    /// <summary>
    /// Trimming here applies to every construction path; null stays null.
    /// </summary>
    public string? First { get; } = First?.Trim();
    public string? Second { get; } = Second?.Trim();

    public static TagPair Create(string first, string second)
    {
        return new TagPair(LicenseType.Licensed, first, second);
    }

    public string ToDisplayText()
    {
        if (Kind2 == LicenseType.None)
            return TextResources.vty(31494);

        if (Kind2 == LicenseType.Licensed && !string.IsNullOrEmpty(First) && !string.IsNullOrEmpty(Second))
            return First + TextResources.vty(31488) + Second;

        return string.Empty;
    }

    public static TagPair? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // A fixed marker text means explicitly unlicensed, unlike a blank value, which gives null.
        if (value == TextResources.vty(31518))
            return new TagPair(LicenseType.None, null, null);

        var parts = value.Split(TextResources.vty(31512), StringSplitOptions.None);
        // The first two split pieces become the parts; any further pieces are ignored.
        return new TagPair(LicenseType.Licensed, parts[0], parts[1]);
    }
}
