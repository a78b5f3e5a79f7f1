// Stand-in for the maker's licence server, which is not reachable from here. It always refuses:
// every licence is answered as not enabled, with no date and no seats. No key passes it.
using Oblatix.ManicTime.Server;

internal class LicenseServerChecker : ILicenseChecker
{
    public ReportOptions? GetLicenseInfo(string? licenseName, string? licenseKey)
    {
        return new ReportOptions(false, null, null, null);
    }
}
