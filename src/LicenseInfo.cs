/// <summary>
/// The server's licence and what the licence server answered for it.
/// </summary>
internal record LicenseInfo(TagPair Descriptor, ReportOptions CheckData)
{
    public const int TrialSeatCount = 3;

    /// <summary>
    /// The trial: enabled, with no date and a small seat count.
    /// </summary>
    public static LicenseInfo Unlicensed { get; } = new(TagPair.Empty, new ReportOptions(true, null, TrialSeatCount, "Trial"));
}
